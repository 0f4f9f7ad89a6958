using System.Collections.Generic;
using System.Threading.Tasks;
using Cyvelio.Licensing;
using Xunit;

namespace test_duke_3_5.Tests
{
  // The tests of one class run one after another, so these never share the registry at once.
  public class DukeLicenseManagerTests
  {
    /// <summary>
    /// Builds a manager for the given items and awaits Authorize, so each test that uses it starts
    /// signed in.
    /// </summary>
    private static async Task<DukeLicenseManager> SignedIn(params string[] items)
    {
      var liman = new DukeLicenseManager(new List<string>(items));
      await liman.Authorize();
      return liman;
    }

    [Fact]
    public async Task Authorize_SignsIn()
    {
      var liman = new DukeLicenseManager(new List<string>() { "" });
      Assert.False(await liman.IsAuthorized());
      await liman.Authorize();
      Assert.True(await liman.IsAuthorized());
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task CheckOutDukeLicense_StopsAtFirstRefusedItem(bool consume)
    {
      var liman = await SignedIn("first", "second");
      var mode = consume ? DukeLicenseManager.CHECK_OR_CONSUME.consume : DukeLicenseManager.CHECK_OR_CONSUME.check;
      // Both items are refused, and the kept decision naming "first" shows the check-out stops at
      // the first refusal; the message splits on " : " into that item's message and its code.
      Assert.False(await liman.checkOutDukeLicense(mode));
      Assert.Equal("first", liman._AuthorizationDecisionItem.AuthorizedItem);
      var parts = liman.errorMessage().Split(new[] { " : " }, System.StringSplitOptions.None);
      Assert.Equal(2, parts.Length);
      Assert.Contains("first", parts[0]);
      Assert.NotEmpty(parts[1]);
    }

    [Fact]
    public async Task ReleaseLicense_DropsTheLastDecision()
    {
      var liman = await SignedIn("first");
      // Releasing before any decision is kept must not fail; after the refused check-out the
      // message is non-empty, and the second release drops that decision so the message falls back
      // to empty.
      await liman.ReleaseLicense();
      await liman.checkOutDukeLicense(DukeLicenseManager.CHECK_OR_CONSUME.check);
      Assert.NotEmpty(liman.errorMessage());
      await liman.ReleaseLicense();
      Assert.Equal("", liman.errorMessage());
    }

    [Fact]
    public async Task StoredAuthorization_RestoresSessionUntilCleared()
    {
      var liman = await SignedIn("");
      Assert.True(liman.StoreAuthorization());
      var restored = new DukeLicenseManager(new List<string>() { "" });
      // A fresh manager picks up the session another one stored, and once that session is cleared
      // no new manager can restore it.
      Assert.True(await restored.UseStoredAuthorization());
      Assert.True(await restored.IsAuthorized());
      restored.ClearStoredAuthorization();
      Assert.False(await new DukeLicenseManager(new List<string>() { "" }).UseStoredAuthorization());
    }

    [Fact]
    public async Task ClearAuth_SignsOutAndForgetsStoredSession()
    {
      var liman = await SignedIn("");
      liman.StoreAuthorization();
      liman.ClearAuth();
      Assert.False(await liman.IsAuthorized());
      Assert.False(await new DukeLicenseManager(new List<string>() { "" }).UseStoredAuthorization());
    }
  }
}
