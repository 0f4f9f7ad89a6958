// Stand-in for the client SDK's licence API and the licence server behind it. It calls no
// service and grants nothing: every item is refused, for check and consume alike.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Tenduke.Client.EntApi
{
  public enum ResponseType { JWT }
}

namespace Tenduke.Client.EntApi.Authz
{
  public class AuthzApi
  {
    public Task<IList<AuthorizationDecision>> CheckOrConsumeAsync(List<string> items, bool consume, ResponseType responseType)
    {
      IList<AuthorizationDecision> decisions = new List<AuthorizationDecision>();
      foreach (var item in items)
      {
        decisions.Add(new AuthorizationDecision(new JObject
        {
          [item] = false,
          [item + "_errorCode"] = "NotGranted",
          [item + "_errorMessage"] = "No licence is granted for item '" + item + "'",
          ["jti"] = Guid.NewGuid().ToString()
        }));
      }
      return Task.FromResult(decisions);
    }

    public Task<AuthorizationDecision> ReleaseLicenseAsync(string releaseId, ResponseType responseType)
    {
      return Task.FromResult(new AuthorizationDecision(new JObject { [releaseId] = false }));
    }
  }

  public class AuthorizationDecision
  {
    private readonly JObject claims;

    public AuthorizationDecision(JObject claims)
    {
      this.claims = claims;
    }

    public dynamic this[string claim] => (claims[claim] as JValue)?.Value;
  }
}
