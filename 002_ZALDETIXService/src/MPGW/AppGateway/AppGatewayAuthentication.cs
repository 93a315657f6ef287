using System;
using System.Linq;
using System.Net;
using System.Text;
using ZALDETIX.MPGW.AppGateway.RestEndpoint;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Threading.Tasks;

namespace ZALDETIX.MPGW.AppGateway
{
    /// <summary>
    /// Authentication function
    /// </summary>
    public class AppGatewayAuthentication
        : AppGatewayBaseUri
    {
        /// <summary>
        /// Authenticates the application gateway user and returns an authentication token.
        /// </summary>
        /// <param name="auth">information</param>
        /// <returns>authentication token</returns>
        public string Authentication(AuthenticationBean auth)
        {
            // serialize auth into json
            string authJson = JsonConvert.SerializeObject(auth);

            // create webclient object
            using WebClient webClient = new WebClient();
            webClient.Headers = WebHeaders;
            webClient.Encoding = Encoding.UTF8;
            webClient.Headers.Add("Content-Type", "application/json");

            // encode json to utf8 string
            byte[] authBytes = System.Text.Encoding.UTF8.GetBytes(authJson);

            // upload json stream to application gateway
            byte[] responseJson = webClient.UploadData(AuthenticationUri, authBytes);

            // convert response into Newtonsoft json object
            JObject responseObject = JObject.Parse(Encoding.UTF8.GetString(responseJson));

            // convert response into return status object
            ReturnStatusBean returnStatus = responseObject["returnStatus"].ToObject<ReturnStatusBean>();

            // check responsecode for correctness
            if (returnStatus.ResponseCode == 200)
                return responseObject["response"]["token"].ToString();
            else
                throw new WebException("ResponseCode:" + returnStatus.ResponseCode + ", error:" +
                    returnStatus.ErrorCode + ", text:" + returnStatus.TechnicalError);
        }

        /// <summary>
        /// Authenticates the application gateway user and returns an authentication token asynchronous.
        /// </summary>
        /// <param name="auth">information</param>
        /// <param name="callBack">async callback</param>
        /// <param name="state">user state</param>
        /// <returns>async result status</returns>
        public IAsyncResult BeginAuthentication(AuthenticationBean auth, AsyncCallback callBack, object state)
        {
            // create task and start execution
            Task<System.String> task = Task<System.String>.Factory.StartNew(_ => Authentication(auth), state);

            // call user callback
            if (callBack != null)
                task.ContinueWith(res => callBack(task));

            // return task
            return task;
        }

        /// <summary>
        /// Ends the asynchronous authentication and returns the authentication token.
        /// </summary>
        /// <param name="ar">async result</param>
        /// <returns>authentication token</returns>
        public string EndAuthentication(IAsyncResult ar)
        {
            try
            {
                // get correct task from parameter
                Task<System.String> task = (Task<System.String>)ar;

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
    /// Return status
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    [System.Diagnostics.DebuggerDisplay("ResponseCode={ResponseCode},Message={Message},TransactionId={TransactionId},TechnicalError={TechnicalError}")]
    public class ReturnStatusBean
    {
        public ReturnStatusBean()
        {
        }

        /// <summary>
        /// 200 = Request returned
        /// 202 = Request placed in queue
        /// 204 = Request returned but no content to show (there is no data)
        /// 400 = General error in the request send by the client.
        /// 401 = Not authorized to perform the action requested. The client should
        ///       re-authenticate by calling the /authentication function.
        /// 403 = Not allowed to perform the action requested (a.k.a. application has
        ///       been blocked or denied)
        /// 404 = Requested resource can not be found
        /// 405 = Method type (GET, PUT, POST) is not allowed for the specified
        ///       resource
        /// 415 = Media type is not supported. E.g. client is not accepting
        ///       application/json or setting content type
        /// 500 = General internal server error. Indicates a bug in the server or
        ///       possibly an issue in the database.
        /// </summary>
        [JsonProperty("responseCode")]
        public int ResponseCode;

        /// <summary>
        /// Message
        /// </summary>
        [JsonProperty("message")]
        public string Message;

        /// <summary>
        /// Transaction identificator
        /// </summary>
        [JsonProperty("transactionId")]
        public string TransactionId;

        /// <summary>
        /// Equals message. Mapping to Equals message itself. NOT localized. 
        /// (may not be shown to user!)
        /// </summary>
        [JsonProperty("displayError")]
        public string DisplayError;

        /// <summary>
        /// Equals message. Mapping to Equals message itself. NOT localized. 
        /// (may not be shown to user!)
        /// </summary>
        [JsonProperty("technicalError")]
        public string TechnicalError;

        /// <summary>
        /// Equals returnStatus; error code only
        /// </summary>
        [JsonProperty("errorCode")]
        public string ErrorCode;

        /// <summary>
        /// Location of further info
        /// </summary>
        [JsonProperty("moreInfo")]
        public string MoreInfo;
    }

    /// <summary>
    /// Authentication input structure
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class AuthenticationBean
    {
        /// <summary>
        /// The application id. The client application ID as specified on the Portal.
        /// </summary>
        [JsonProperty("applicationId")]
        public string ApplicationId;

        /// <summary>
        /// The username of the current logged in end – user (resellerEmail in the Portal).
        /// This parameter is obfuscated (not clear text).
        /// </summary>
        [JsonProperty("username")]
        public string Username;

        /// <summary>
        /// Not required for API where the Portal username and password are the same, e.g. user
        /// logging into the client vendor web
        /// application → optional if username = username.
        /// Not all client vendor implementations have a 1:1 relation between Multiplan user
        /// and client vendor username. If not, this field will contain the Multiplan login that is
        /// associated to the logged in username.
        /// This parameter is obfuscated (not clear text).
        /// </summary>
        [JsonProperty("password")]
        public string Password;

        /// <summary>
        /// Ignored in authentication.
        /// Required in all other calls to identify the logged in end – user. Token is returned in
        /// the authentication/ POST method and must be re-used in all other calls
        /// </summary>
        [JsonProperty("token", NullValueHandling = NullValueHandling.Ignore)]
        public string Token;
    }
}
