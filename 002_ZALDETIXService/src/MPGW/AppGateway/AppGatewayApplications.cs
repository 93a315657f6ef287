using System;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using ZALDETIX.MPGW.AppGateway.RestEndpoint;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ZALDETIX.MPGW.AppGateway
{
    /// <summary>
    /// Applications display function
    /// </summary>
    public class AppGatewayApplications
        : AppGatewayBaseUri
    {
        private string _token;

        /// <summary>
        /// Token index
        /// </summary>
        public string Token
        {
            get { return _token; }
            set { _token = value; }
        }

        /// <summary>
        /// Provides the application build versions and download URL (if available) 
        /// for the applications used in the CTI adapter.
        /// </summary>
        /// <param name="name">name of the application</param>
        /// <returns>more information</returns>
        public ApplicationBean GetApplicationVersions(string name)
        {
            // construct uribuilder
            UriBuilder uriBuilder = new UriBuilder(BaseUri);
            uriBuilder.Path += String.Format(GetVersionListUri, name);
            uriBuilder.Query = String.Format("token={0}", _token);

            // create webclient object
            using WebClient webClient = new WebClient();
            webClient.Headers = WebHeaders;
            webClient.Encoding = Encoding.UTF8;

            // download string from application gateway
            byte[] responseJson = webClient.DownloadData(uriBuilder.Uri);

            // convert response into Newtonsoft json object
            JObject responseObject = JObject.Parse(Encoding.UTF8.GetString(responseJson));

            // convert response into return status object
            ReturnStatusBean returnStatus = responseObject["returnStatus"].ToObject<ReturnStatusBean>();

            // check responsecode for correctness
            if (returnStatus.ResponseCode == 200)
                return responseObject["response"].ToObject<ApplicationBean>();
            else
                throw new WebException("ResponseCode:" + returnStatus.ResponseCode + ", error:" +
                    returnStatus.ErrorCode + ", text:" + returnStatus.TechnicalError);
        }

        /// <summary>
        /// Asynchronously provides the application build versions and download URL (if available) 
        /// for the applications used in the CTI adapter.
        /// </summary>
        /// <param name="name">name of the application</param>
        /// <param name="callBack">user callback</param>
        /// <param name="state">user state</param>
        /// <returns>callback status</returns>
        public IAsyncResult BeginGetApplicationVersions(string name, AsyncCallback callBack, object state)
        {
            // create task and start execution
            Task<ApplicationBean> task = Task<ApplicationBean>.Factory.StartNew(_ => GetApplicationVersions(name), state);

            // call user callback
            if (callBack != null)
                task.ContinueWith(res => callBack(task));

            // return task
            return task;
        }

        /// <summary>
        /// Asynchronously provides the application build versions and download URL (if available) 
        /// for the applications used in the CTI adapter.
        /// </summary>
        /// <param name="ar">async result</param>
        /// <returns>more information</returns>
        public ApplicationBean EndGetApplicationVersions(IAsyncResult ar)
        {
            try
            {
                // get correct task from parameter
                Task<ApplicationBean> task = (Task<ApplicationBean>)ar;

                // throw any exceptions
                if (task.IsFaulted)
                    throw task.Exception.InnerException;

                // return result
                return task.Result;
            }
            catch(AggregateException ex)
            {
                throw ex.InnerException;
            }
        }
    }
    
    /// <summary>
    /// Application versions
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    [System.Diagnostics.DebuggerDisplay("Name={Name},Versions={Versions.Length}")]
    public class ApplicationBean
    {
        /// <summary>
        /// application name
        /// </summary>
        [JsonProperty("name")]
        public string Name;

        /// <summary>
        /// list of application versions
        /// </summary>
        [JsonProperty("versions")]
        public ApplicationVersionBean[] Versions = new ApplicationVersionBean[0];

        /// <summary>
        /// Application version
        /// </summary>
        [JsonObject(MemberSerialization.OptIn)]
        [System.Diagnostics.DebuggerDisplay("Version={Version},Supported={Supported},Link={Link}")]
        public class ApplicationVersionBean
        {
            /// <summary>
            /// application version
            /// </summary>
            [JsonProperty("version")]
            public string Version;

            /// <summary>
            /// supported flag
            /// </summary>
            [JsonProperty("supported")]
            public string Supported;

            /// <summary>
            /// download or info link
            /// </summary>
            [JsonProperty("link")]
            public string Link;
        }
    }
}
