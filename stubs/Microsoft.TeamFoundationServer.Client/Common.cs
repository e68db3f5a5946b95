// Stand-in for Microsoft.VisualStudio.Services.Common (package Microsoft.VisualStudio.Services.Client,
// not served here): the credentials and the base exceptions of the Azure DevOps .NET client.
using System.Net.Http.Headers;
using System.Text;

namespace Microsoft.VisualStudio.Services.Common
{
    /// <summary>The credentials a connection sends: a personal access token as Basic, or a bearer token.</summary>
    public class VssCredentials
    {
        public VssCredentials(VssCredential credential) => Credential = credential;

        public VssCredential Credential { get; }

        public static implicit operator VssCredentials(VssBasicCredential credential) => new(credential);

        public static implicit operator VssCredentials(Microsoft.VisualStudio.Services.OAuth.VssOAuthAccessTokenCredential credential) => new(credential);

        internal AuthenticationHeaderValue ToHeader() => Credential.ToHeader();
    }

    public abstract class VssCredential
    {
        internal abstract AuthenticationHeaderValue ToHeader();
    }

    /// <summary>A user name and password (for Azure DevOps: any user name and a personal access token).</summary>
    public sealed class VssBasicCredential : VssCredential
    {
        private readonly string _userName;
        private readonly string _password;

        public VssBasicCredential(string userName, string password)
        {
            _userName = userName;
            _password = password;
        }

        internal override AuthenticationHeaderValue ToHeader() =>
            new("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(_userName + ":" + _password)));
    }

    public class VssException : Exception
    {
        public VssException(string message) : base(message) { }

        public VssException(string message, Exception? innerException) : base(message, innerException) { }
    }

    public class VssServiceException : VssException
    {
        public VssServiceException(string message) : base(message) { }
    }

    /// <summary>The server refused the credentials (401).</summary>
    public class VssUnauthorizedException : VssException
    {
        public VssUnauthorizedException(string message) : base(message) { }
    }
}

namespace Microsoft.VisualStudio.Services.OAuth
{
    using System.Net.Http.Headers;
    using Microsoft.VisualStudio.Services.Common;

    /// <summary>A Microsoft Entra access token sent as a bearer token.</summary>
    public sealed class VssOAuthAccessTokenCredential : VssCredential
    {
        private readonly string _accessToken;

        public VssOAuthAccessTokenCredential(string accessToken) => _accessToken = accessToken;

        internal override AuthenticationHeaderValue ToHeader() => new("Bearer", _accessToken);
    }
}
