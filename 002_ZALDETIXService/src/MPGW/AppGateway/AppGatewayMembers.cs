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
    /// Member function
    /// </summary>
    public class AppGatewayMembers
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
        /// Returns a list of members and all properties for a given PNI.
        /// </summary>
        /// <param name="pni">private numbering id of private network</param>
        /// <returns>collection information about every member</returns>
        public MemberCollectionBean GetMembers(string pni)
        {
            // construct uribuilder
            UriBuilder uriBuilder = new UriBuilder(BaseUri);
            uriBuilder.Path += String.Format(GetMemberListUri, pni);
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

            if (returnStatus.ResponseCode == 200)
                return responseObject["response"].ToObject<MemberCollectionBean>();
            else if (returnStatus.ResponseCode == 204)
                return new MemberCollectionBean() { Members = new MemberBean[0] };
            else
                throw new WebException("ResponseCode:" + returnStatus.ResponseCode + ", error:" +
                    returnStatus.ErrorCode + ", text:" + returnStatus.TechnicalError);
        }

        /// <summary>
        /// Asynchronously returns a list of members and all properties for a given PNI.
        /// </summary>
        /// <param name="pni">private numbering id of private network</param>
        /// <param name="callBack">user callback</param>
        /// <param name="state">user state</param>
        /// <returns>callback status</returns>
        public IAsyncResult BeginGetMembers(string pni, AsyncCallback callBack, object state)
        {
            // create task and start execution
            Task<MemberCollectionBean> task = Task<MemberCollectionBean>.Factory.StartNew(_ => GetMembers(pni), state);

            // call user callback
            if (callBack != null)
                task.ContinueWith(res => callBack(task));

            // return task
            return task;
        }

        /// <summary>
        /// Ends asynchronously returns a list of members and all properties for a given PNI.
        /// </summary>
        /// <param name="ar">async result</param>
        /// <returns>collection information about every member</returns>
        public MemberCollectionBean EndGetMembers(IAsyncResult ar)
        {
            try
            {
                // get correct task from parameter
                Task<MemberCollectionBean> task = (Task<MemberCollectionBean>)ar;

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
        /// Returns all properties for a given PNI and number.
        /// </summary>
        /// <param name="pni">private numbering id of private network</param>
        /// <param name="number">number in private numbering</param>
        /// <returns>information about member</returns>
        public MemberBean GetMember(string pni, string number)
        {
            // construct uribuilder
            UriBuilder uriBuilder = new UriBuilder(BaseUri);
            uriBuilder.Path += String.Format(GetMemberUri, pni, number);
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
                return responseObject["response"].ToObject<MemberBean>();
            else
                throw new WebException("ResponseCode:" + returnStatus.ResponseCode + ", error:" +
                    returnStatus.ErrorCode + ", text:" + returnStatus.TechnicalError);
        }

        /// <summary>
        /// Asynchronously returns all properties for a given PNI and number.
        /// </summary>
        /// <param name="pni">private numbering id of private network</param>
        /// <param name="number">number in private numbering</param>
        /// <param name="callBack">user callback</param>
        /// <param name="state">user state</param>
        /// <returns>callback status</returns>
        public IAsyncResult BeginGetMember(string pni, string number, AsyncCallback callBack, object state)
        {
            // create task and start execution
            Task<MemberBean> task = Task<MemberBean>.Factory.StartNew(_ => GetMember(pni, number), state);

            // call user callback
            if (callBack != null)
                task.ContinueWith(res => callBack(task));

            // return task
            return task;
        }
        
        /// <summary>
        /// Ends asynchronously returning all properties for a given PNI and number.
        /// </summary>
        /// <param name="ar">async result</param>
        /// <returns>information about member</returns>
        public MemberBean EndGetMember(IAsyncResult ar)
        {
            try
            {
                // get correct task from parameter
                Task<MemberBean> task = (Task<MemberBean>)ar;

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
        /// Sets CLI override for a specified number. This is an async function that 
        /// returns a HTTP header with response code 200 (OK) and a job ID that can 
        /// be used to query for the status of the task with responsecode 202 (Accepted). 
        /// </summary>
        /// <param name="pni">private numbering id of private network</param>
        /// <param name="number">number in private numbering</param>
        /// <param name="cliOverrideNumberInOut">"0": Outgoing CLI, "1": Incoming CLI</param>
        /// <param name="cliOverrideNumber">Number with with national number format or NULL</param>
        /// <returns>Job information</returns>
        public StatusBean SetCliOverrideMember(string pni, string number, string cliOverrideNumberInOut, string cliOverrideNumber)
        {
            // create member object
            MemberBean memberBean = new MemberBean()
            {
                CliOverrideNumberInOut = cliOverrideNumberInOut,
                CliOverrideNumber = cliOverrideNumber
            };

            // construct ap json
            string apJson = JsonConvert.SerializeObject(memberBean, Formatting.None,
                new JsonSerializerSettings()
                {
                    NullValueHandling = NullValueHandling.Ignore
                });

            // construct uribuilder
            UriBuilder uriBuilder = new UriBuilder(BaseUri);
            uriBuilder.Path += String.Format(SetCliOverrideForMemberUri, pni, number);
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
        /// Sets CLI override for a specified number asynchronously. This is an async function that 
        /// returns a HTTP header with response code 200 (OK) and a job ID that can 
        /// be used to query for the status of the task with responsecode 202 (Accepted). 
        /// </summary>
        /// <param name="pni">private numbering id of private network</param>
        /// <param name="number">number in private numbering</param>
        /// <param name="cliOverrideNumberInOut">"0": Outgoing CLI, "1": Incoming CLI</param>
        /// <param name="cliOverrideNumber">Number with with national number format or NULL</param>
        /// <param name="callBack">user callback</param>
        /// <param name="state">user state</param>
        /// <returns>callback status</returns>
        public IAsyncResult BeginSetCliOverrideMember(string pni, string number, 
            string cliOverrideNumberInOut, string cliOverrideNumber, AsyncCallback callBack, object state)
        {
            // create task and start execution
            Task<StatusBean> task = Task<StatusBean>.Factory.StartNew(_ => 
                SetCliOverrideMember(pni, number, cliOverrideNumberInOut, cliOverrideNumber), state);

            // call user callback
            if (callBack != null)
                task.ContinueWith(res => callBack(task));

            // return task
            return task;
        }

        /// <summary>
        /// Ends async sets CLI override for a specified number. This is an async function that 
        /// returns a HTTP header with response code 200 (OK) and a job ID that can 
        /// be used to query for the status of the task with responsecode 202 (Accepted). 
        /// </summary>
        /// <param name="ar">async result</param>
        /// <returns>Job information</returns>
        public StatusBean EndSetCliOverrideMember(IAsyncResult ar)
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
    /// Collection of members
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class MemberCollectionBean
    {
        /// <summary>
        /// List of members
        /// </summary>
        [JsonProperty("members")]
        public MemberBean[] Members = new MemberBean[0];
    }

    /// <summary>
    /// Member information
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    [System.Diagnostics.DebuggerDisplay("Number={Number},AccessType={AccessType},BoundNumber={BoundNumber},BoundAccessType={BoundNumberAccessType},UCProduct={UCProduct},ProfileId={ProfileId}")]
    public class MemberBean
    {
        /// <summary>
        /// number
        /// </summary>
        [JsonProperty("number")]
        public string Number;

        /// <summary>
        /// member type (mobile, fixed etc)
        /// </summary>
        [JsonProperty("accessType")]
        public string AccessType;

        /// <summary>
        /// Bound number if member is for instance SDC TWIN, else returns null
        /// </summary>
        [JsonProperty("boundNumber")]
        public string BoundNumber;

        /// <summary>
        /// Bound number access type if member is for instance SDC TWIN, else returns null
        /// </summary>
        [JsonProperty("boundNumberAccessType")]
        public string BoundNumberAccessType;

        /// <summary>
        /// array of products
        /// </summary>
        [JsonProperty("products")]
        public string[] Products;
        
        /// <summary>
        /// Outgoing CLI override (“0”) or Incoming CLI override (”1”). 
        /// Note: changes will trigger a reset of the member.
        /// </summary>
        [JsonProperty("cliOverrideNumberInOut")]
        public string CliOverrideNumberInOut;

        /// <summary>
        /// Number with with national number format or NULL. E.g. “020120015”.
        /// </summary>
        [JsonProperty("cliOverrideNumber")]
        public string CliOverrideNumber;

        /// <summary>
        /// Profile ID. Profile handling must be enabled for the specific member. If set to null, the profile will be unset.
        /// </summary>
        [JsonProperty("profileId")]
        public string ProfileId;
    }
}
