/*
 * Checks how AuthorizationDecisionItem reads one item out of a decision's claims. An item absent
 * from the claims counts as not granted, the ibe claim becomes an expiry counted in seconds from
 * 1970, and the item's own error message and code are joined.
 */
using System;
using Cyvelio.Licensing;
using Newtonsoft.Json.Linq;
using Tenduke.Client.EntApi.Authz;
using Xunit;

namespace test_duke_3_5.Tests
{
  public class AuthorizationDecisionItemTests
  {
    [Fact]
    public void MissingItem_IsNotGranted()
    {
      var item = new AuthorizationDecisionItem("x", new AuthorizationDecision(new JObject { ["y"] = true }));
      Assert.False(item.Granted);
    }

    [Fact]
    public void EntitlementExpiry_ReadsIbeAsUnixSeconds()
    {
      var withIbe = new AuthorizationDecisionItem("x", new AuthorizationDecision(new JObject { ["x"] = false, ["ibe"] = 86400 }));
      var withoutIbe = new AuthorizationDecisionItem("x", new AuthorizationDecision(new JObject { ["x"] = false }));
      // 86400 seconds is one day, so the expected expiry is 2 January 1970; with no ibe claim the
      // expiry stays DateTime.MinValue.
      Assert.Equal(new DateTime(1970, 1, 2, 0, 0, 0), withIbe.entitlementExpiry);
      Assert.Equal(DateTime.MinValue, withoutIbe.entitlementExpiry);
    }

    [Fact]
    public void ErrorMessage_JoinsMessageAndCodeOfTheItem()
    {
      var item = new AuthorizationDecisionItem("x", new AuthorizationDecision(new JObject
      {
        ["x"] = false,
        ["x_errorCode"] = "code",
        ["x_errorMessage"] = "message"
      }));
      Assert.Equal("message : code", item.errorMessage);
    }
  }
}
