// Stand-in for the client SDK's token response: it keeps the response object as it came and
// reads the id token claims from it.
using System;
using System.Security.Cryptography;
using Newtonsoft.Json.Linq;

namespace Tenduke.Client.Authorization
{
  public class AccessTokenResponse
  {
    public JObject ResponseObject { get; private set; }

    public IDToken IDToken { get; private set; }

    public static AccessTokenResponse FromResponseObject(Type type, JObject responseObject, RSA signerKey)
    {
      var response = (AccessTokenResponse)Activator.CreateInstance(type);
      response.ResponseObject = responseObject;
      response.IDToken = new IDToken((JObject)responseObject["id_token"]);
      return response;
    }
  }

  public class IDToken
  {
    private readonly JObject claims;

    public IDToken(JObject claims)
    {
      this.claims = claims;
    }

    public dynamic this[string claim] => (claims[claim] as JValue)?.Value;
  }
}
