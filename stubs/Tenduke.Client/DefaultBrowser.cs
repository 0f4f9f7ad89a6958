// Stand-in for the client SDK's default-browser client. It opens no browser and calls no
// service: signing in signs the local user in at once, and every task it returns is completed.
using System;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Tenduke.Client.Authorization;
using Tenduke.Client.DefaultBrowser.Authorization;
using Tenduke.Client.DefaultBrowser.Config;
using Tenduke.Client.EntApi.Authz;

namespace Tenduke.Client.DefaultBrowser
{
  public class EntClient
  {
    public DefaultBrowserAuthorizationCodeGrantConfig OAuthConfig { get; set; }

    public AuthorizationCodeGrant Authorization { get; set; }

    public AuthzApi AuthzApi { get; } = new AuthzApi();

    public bool IsAuthorized()
    {
      return Authorization != null;
    }

    public void ClearAuthorization()
    {
      Authorization = null;
    }

    public void AuthorizeSync()
    {
      // The id token built here is a plain claims object holding the local user name as subject
      // and name, not a signed token. So nothing is verified against the signer key passed below,
      // though OAuthConfig must still be set for it to be read.
      var tokenResponse = new JObject
      {
        ["access_token"] = Guid.NewGuid().ToString("N"),
        ["token_type"] = "Bearer",
        ["id_token"] = new JObject { ["sub"] = Environment.UserName, ["name"] = Environment.UserName }
      };
      Authorization = new AuthorizationCodeGrant
      {
        AccessTokenResponse = AccessTokenResponse.FromResponseObject(typeof(AccessTokenResponse), tokenResponse, OAuthConfig.SignerKey)
      };
    }

    public Task Authorize(object args)
    {
      AuthorizeSync();
      return Task.CompletedTask;
    }
  }
}

namespace Tenduke.Client.DefaultBrowser.Authorization
{
  public class AuthorizationCodeGrant
  {
    public AccessTokenResponse AccessTokenResponse { get; set; }
  }
}

namespace Tenduke.Client.DefaultBrowser.Config
{
  public class DefaultBrowserAuthorizationCodeGrantConfig
  {
    public string AuthzUri { get; set; }
    public string TokenUri { get; set; }
    public string UserInfoUri { get; set; }
    public string ClientID { get; set; }
    public string ClientSecret { get; set; }
    public string RedirectUri { get; set; }
    public string Scope { get; set; }
    public bool ShowRememberMe { get; set; }
    public bool UsePkce { get; set; }
    public bool AllowInsecureCerts { get; set; }
    public RSA SignerKey { get; set; }
  }
}
