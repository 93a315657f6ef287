using System;
using System.Collections.Generic;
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
    /// Profile function
    /// </summary>
    public class AppGatewayProfiles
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
        /// Returns a list of available profiles for a given PNI.
        /// </summary>
        /// <param name="pni">private numbering id of private network</param>
        /// <returns>more information</returns>
        public ProfileCollectionBean GetAvailableProfiles(string pni)
        {
            // construct uribuilder
            UriBuilder uriBuilder = new UriBuilder(BaseUri);
            uriBuilder.Path += String.Format(GetAvailableProfilesUri, pni);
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
                return responseObject["response"].ToObject<ProfileCollectionBean>();
            else
                throw new WebException("ResponseCode:" + returnStatus.ResponseCode + ", error:" +
                    returnStatus.ErrorCode + ", text:" + returnStatus.TechnicalError);
        }

        /// <summary>
        /// Asynchronously return a list of available profiles for a given PNI.
        /// </summary>
        /// <param name="pni">private numbering id of private network</param>
        /// <param name="callBack">user callback</param>
        /// <param name="state">user state</param>
        /// <returns>callback status</returns>
        public IAsyncResult BeginGetAvailableProfiles(string pni, AsyncCallback callBack, object state)
        {
            // create task and start execution
            Task<ProfileCollectionBean> task = Task<ProfileCollectionBean>.Factory.StartNew(_ => GetAvailableProfiles(pni), state);

            // call user callback
            if (callBack != null)
                task.ContinueWith(res => callBack(task));

            // return task
            return task;
        }

        /// <summary>
        /// Ends asynchronously return a list of available profiles for a given PNI.
        /// </summary>
        /// <param name="ar">async result</param>
        /// <returns>more information</returns>
        public ProfileCollectionBean EndGetAvailableProfiles(IAsyncResult ar)
        {
            try
            {
                // get correct task from parameter
                Task<ProfileCollectionBean> task = (Task<ProfileCollectionBean>)ar;

                // throw any exceptions
                if (task.IsFaulted)
                    throw task.Exception.InnerException;

                // return result
                return task.Result;
            }
            catch (AggregateException ex)
            {
                throw ex.InnerException;
            }
        }
        
        /// <summary>
        /// Set profile that the user is associated with. This is an async function that returns an HTTP 
        /// header with response code 200 (OK) and a job ID that can be used to query for the status of the task with response code 202 (Accepted). 
        /// </summary>
        /// <param name="pni">private numbering id of private network</param>
        /// <param name="number">number in private numbering</param>
        /// <param name="profileId">Profile ID or NULL to free the profile</param>
        /// <returns>Job information</returns>
        public StatusBean SetProfileForMember(string pni, string number, string profileId)
        {
            // create json
            MemberBean memberBean = new MemberBean()
            {
                ProfileId = profileId
            };

            // construct ap json
            string apJson = JsonConvert.SerializeObject(memberBean, Formatting.None,
                new JsonSerializerSettings()
                {
                    NullValueHandling = NullValueHandling.Ignore
                });
            
            // construct uribuilder
            UriBuilder uriBuilder = new UriBuilder(BaseUri);
            uriBuilder.Path += String.Format(SetProfileForMemberUri, pni, number);
            uriBuilder.Query = String.Format("token={0}", _token);

            // create webclient object
            using WebClient webClient = new WebClient();
            webClient.Headers = WebHeaders;
            webClient.Encoding = Encoding.UTF8;
            webClient.Headers.Add("Content-Type", "application/json");

            // encode json to utf8 string
            byte[] apBytes = System.Text.Encoding.UTF8.GetBytes(apJson);

            // upload json stream to application gateway
            byte[] responseJson = webClient.UploadData(uriBuilder.Uri, "PUT", apBytes);

            // convert response into Newtonsoft json object
            JObject responseObject = JObject.Parse(Encoding.UTF8.GetString(responseJson));

            // convert response into return status object
            ReturnStatusBean returnStatus = responseObject["returnStatus"].ToObject<ReturnStatusBean>();

            // check responsecode for correctness
            if (returnStatus.ResponseCode == 202)
                return responseObject["response"].ToObject<StatusBean>();
            else
                throw new WebException("ResponseCode:" + returnStatus.ResponseCode + ", error:" +
                    returnStatus.ErrorCode + ", text:" + returnStatus.TechnicalError);
        }

        /// <summary>
        /// Asynchronously sets profile that the user is associated with. This is an async function that returns an HTTP 
        /// header with response code 200 (OK) and a job ID that can be used to query for the status of the task with response code 202 (Accepted). 
        /// </summary>
        /// <param name="pni">private numbering id of private network</param>
        /// <param name="number">number in private numbering</param>
        /// <param name="profileId">Profile ID or NULL to free the profile</param>
        /// <param name="callBack">user callback</param>
        /// <param name="state">user state</param>
        /// <returns>callback status</returns>
        public IAsyncResult BeginSetProfileForMember(string pni, string number,
            string profileId, AsyncCallback callBack, object state)
        {
            // create task and start execution
            Task<StatusBean> task = Task<StatusBean>.Factory.StartNew(_ => SetProfileForMember(pni, 
                number, profileId), state);

            // call user callback
            if (callBack != null)
                task.ContinueWith(res => callBack(task));

            // return task
            return task;
        }

        /// <summary>
        /// Asynchronously sets profile that the user is associated with.
        /// </summary>
        /// <param name="ar">async result</param>
        /// <returns>Job information</returns>
        public StatusBean EndSetProfileForMember(IAsyncResult ar)
        {
            try
            {
                // get correct task from parameter
                Task<StatusBean> task = (Task<StatusBean>)ar;

                // throw any exceptions
                if (task.IsFaulted)
                    throw task.Exception.InnerException;

                // return result
                return task.Result;
            }
            catch (AggregateException ex)
            {
                throw ex.InnerException;
            }
        }
    }

    /// <summary>
    /// Collection of profiles
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class ProfileCollectionBean
    {
        /// <summary>
        /// List of profiles
        /// </summary>
        [JsonProperty("profiles")]
        public ProfileBean[] Profiles = new ProfileBean[0];
    }

    /// <summary>
    /// Profile
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    [System.Diagnostics.DebuggerDisplay("Id={Id},Name={Name},Enabled={Enabled},Description={Description}")]
    public class ProfileBean
    {
        /// <summary>
        /// profile id
        /// </summary>
        [JsonProperty("id")]
        public string Id;

        /// <summary>
        /// profile name
        /// </summary>
        [JsonProperty("name")]
        public string Name;

        /// <summary>
        /// english profile name
        /// </summary>
        [JsonProperty("englishName")]
        public string EnglishName;

        /// <summary>
        /// description
        /// </summary>
        [JsonProperty("description")]
        public string Description;
        
        /// <summary>
        /// enabled
        /// </summary>
        [JsonProperty("enabled")]
        public bool? Enabled = null;
    }
}
