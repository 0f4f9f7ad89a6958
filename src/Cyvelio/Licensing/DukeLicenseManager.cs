/*
 * Signs a user in through the default browser, keeps the resulting token response in the current
 * user's registry, and checks or consumes licenses for a fixed list of item names. The client is
 * built lazily by CreateEntClient, which downloads the first RSA public key from SignerKey and
 * writes it into the shared OAuthConfig before creating the client. checkOutDukeLicense,
 * ReleaseLicense and StoreAuthorization use EntClient directly, so one of the methods that calls
 * CreateEntClient must run first. A check keeps the last decision it looked at in
 * _AuthorizationDecisionItem, which ExpiryDate, errorMessage and ReleaseLicense then read.
 * AuthorizationDecisionItem turns one decision into a granted flag, an expiry time and an error
 * text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Win32;
using Tenduke.Client;
using Tenduke.Client.DefaultBrowser;
using Tenduke.Client.DefaultBrowser.Config;
using Tenduke.Client.EntApi;
using Tenduke.Client.Util;
using System.Net.Http;
using Tenduke.Client.EntApi.Authz;
using Newtonsoft.Json;
using System.Security.Cryptography;
using Tenduke.Client.Authorization;
using System.Windows;
using System.Threading;


namespace Cyvelio.Licensing
{

  class AuthDecisionFailed
  {
    public string GM_errorCode { get; set; }

    public string GM_errorKey { get; set; }

    public string GM_errorTechnical { get; set; }

    public string GM_errorMessage { get; set; }
  }

  // ==================================
  // Tenduke implementation
  // ==================================
  public class AuthorizationDecisionItem
  {

    #region Constructor 
    /// <summary>
    /// Keeps the whole decision so the expiry and error properties can read further claims from it
    /// later.
    /// </summary>
    public AuthorizationDecisionItem(string authorizedItem, AuthorizationDecision authorizationDecision)
    {

      this.AuthorizedItem = authorizedItem;
      // Both an absent entry and a false entry for the item leave Granted false.
      this.Granted = (authorizationDecision[authorizedItem] != null && authorizationDecision[authorizedItem] == true); ;
      this.AuthorizationDecision = authorizationDecision;
    }

    #endregion Constructor
    #region Properties

    public string AuthorizedItem { get; set; }
    public bool Granted { get; set; }


    /// <summary>
    /// Reads the "ibe" claim as whole seconds since the Unix epoch, and gives 0 when the claim is
    /// absent. A value that is not an integer makes long.Parse throw.
    /// </summary>
    public long entitlementExpiryUnixTime
    {
      get { 

        var ib = AuthorizationDecision["ibe"];
        return ib != null ? long.Parse(ib.ToString()) : 0;       
      }
    }

    public DateTime entitlementExpiry
    {
      get { 
        long unixDateTime = entitlementExpiryUnixTime;
        // Maps 0 to DateTime.MinValue. Otherwise it takes the UTC wall time from the offset, and
        // the resulting DateTime has Kind Unspecified.
        return unixDateTime == 0 ? DateTime.MinValue : DateTimeOffset.FromUnixTimeSeconds(unixDateTime).DateTime;
      }
    }

    /// <summary>
    /// Empty when granted. Otherwise it reads the claims built from the item name: for item "pro",
    /// "pro_errorMessage" and "pro_errorCode" give "&lt;message&gt; : &lt;code&gt;".
    /// </summary>
    public string errorMessage
    {
      get
      {
        if (Granted)
          return "";
        string errorCodeKey = AuthorizedItem + "_errorCode";
        string errorCode = AuthorizationDecision[errorCodeKey];
        string errorMessageKey = AuthorizedItem + "_errorMessage";       
        return AuthorizationDecision[errorMessageKey] + " : " + errorCode;
      }
    }

    #endregion Properties

    public AuthorizationDecision AuthorizationDecision { get; set; }

  }

  class DukeLicenseManager
  {
    public enum CHECK_OR_CONSUME { check, consume }

    #region private attributes and constructors
    /// <summary>
    /// Address of the key set that CreateEntClient reads; only its first RSA key is used to check
    /// token signatures.
    /// </summary>
    private string SignerKey = "https://id.cyvelio.example/user/.well-known/jwks.json";
    /// <summary>
    /// Gates every registry read and write for the token response. Nothing here changes it, so it
    /// stays true.
    /// </summary>
    private bool storeAuthorization = true;
    /// <summary>
    /// Subkey under HKEY_CURRENT_USER and the string value in it that hold the serialized token
    /// response.
    /// </summary>
    private readonly string REGISTRY_KEY_STORED_AUTHORIZATION = @"Software\Cyvelio\Tenduke.Client";
    private readonly string REGISTRY_VALUE_STORED_AUTHORIZATION = "StoredAuthorizationString";
    /// <summary>
    /// Held by reference, not copied. checkOutDukeLicense pairs decisions with these names by
    /// index, so the order matters.
    /// </summary>
    private List<string> authorizedItems = null;

    /// <summary>
    /// Shared with the client by reference; CreateEntClient fills in SignerKey before the client is
    /// built.
    /// </summary>
    private readonly DefaultBrowserAuthorizationCodeGrantConfig OAuthConfig = new DefaultBrowserAuthorizationCodeGrantConfig()
    {
      AuthzUri = "https://id.cyvelio.example/user/oauth20/authz",
      TokenUri = "https://id.cyvelio.example/user/oauth20/token",
      UserInfoUri = "https://id.cyvelio.example/user/info",
      ClientID = "YOUR_CLIENT_ID",
      ClientSecret = string.Empty,
      RedirectUri = "http://127.0.0.1:*/",
      Scope = "openid",


      ShowRememberMe = false,
      UsePkce = string.IsNullOrEmpty(string.Empty),
      AllowInsecureCerts = false
    };

    public DukeLicenseManager(List<string> authorizedItems)
    {
      this.authorizedItems = authorizedItems;
    }
    #endregion

    #region Tenduke Access methods

    /// <summary>
    /// Builds the client if needed but does not start a sign-in, so it only reports authorization
    /// that is already held.
    /// </summary>
    public async Task<bool> IsAuthorized()
    {
      await CreateEntClient();
      return this.EntClient.IsAuthorized();
    }

    /// <summary>
    /// Does nothing before a client exists and leaves the registry untouched. It contains no await,
    /// so it finishes synchronously.
    /// </summary>
    public async Task ClearAuthorization()
    {
      if (EntClient != null)
        this.EntClient.ClearAuthorization();
    }

    protected EntClient EntClient { get; set; } = null;
    /// <summary>
    /// Creates the client once and reuses it until DisposeClient. If the key download throws,
    /// EntClient stays null and the next call tries again.
    /// </summary>
    private async Task<EntClient> CreateEntClient()
    {
      if (EntClient == null)
      {
        // Read the signing key and set it to the config
        RSASigningKey key = await CryptoUtil.ReadFirstRsaPublicKey(SignerKey, new HttpClient());
        OAuthConfig.SignerKey = key.RSAKey;
        // Create the client
        EntClient = new EntClient
        {
          OAuthConfig = this.OAuthConfig
        };
      }

      return EntClient;
    }

    /// <summary>
    /// Drops the client together with the authorization it holds; the next CreateEntClient
    /// downloads the key again.
    /// </summary>
    public void DisposeClient()
    {
      if (EntClient != null)
      {
        EntClient = null;
      }
    }
    /// <summary>
    /// Runs on a pool thread for PerformDukeAuthzDefaultBrowser. The token is checked only before
    /// sign-in starts, and sign-in errors go to a message box instead of the caller.
    /// </summary>
    private void OpenBrowserAuth(int taskNum, System.Threading.CancellationToken ct)
    {
      if (ct.IsCancellationRequested)
      {
        Console.WriteLine("Task {0} was cancelled before it got started.",
                          taskNum);
        ct.ThrowIfCancellationRequested();
      }
      try
      {
        EntClient.AuthorizeSync();
      }
      catch (Exception ex)
      {
        System.Windows.MessageBox.Show("Authorization failed: " + ex.Message);
      }
    }

    /// <summary>
    /// Unlike the Perform methods, it lets sign-in exceptions reach the caller and does not store
    /// the result.
    /// </summary>
    public async Task Authorize()
    {
      await CreateEntClient();
      await EntClient.Authorize(null);      
    }

    /// <summary>
    /// Clears any earlier authorization, then blocks the calling thread in AuthorizeSync until the
    /// browser flow ends. It writes to the registry only on success, and after a failed sign-in it
    /// reports false.
    /// </summary>
    public async Task<bool> PerformDukeAuthzDefaultBrowserNoGUI()
    {
      try
      {
        await CreateEntClient();
        EntClient.ClearAuthorization();
        EntClient.AuthorizeSync();

        if (EntClient.IsAuthorized())
        {
          StoreAuthorization();          
        }

      }
      catch (Exception ex)
      {
        System.Windows.MessageBox.Show("Authorization failed: " + ex.Message);
      }

      return EntClient.IsAuthorized();

    }


    /// <summary>
    /// Moves the blocking sign-in off the caller's thread. The token source is never cancelled
    /// here, and the result is not stored in the registry.
    /// </summary>
    public async Task<bool> PerformDukeAuthzDefaultBrowser()
    {
      await CreateEntClient();

      EntClient.ClearAuthorization();

      System.Threading.CancellationTokenSource tokenSource = new System.Threading.CancellationTokenSource();
      System.Threading.CancellationToken ct = tokenSource.Token;


      Task task_OAuth = Task.Run(() =>
      {
        OpenBrowserAuth(1, ct);
      }, ct);

      await task_OAuth;

      return task_OAuth.IsCompleted;

    }

    public DateTime ExpiryDate
    {
      get {  
        // default(DateTime) equals DateTime.MinValue, so "no check yet" and "no ibe claim" look
        // the same to callers.
        if(_AuthorizationDecisionItem != null)      
          return _AuthorizationDecisionItem.entitlementExpiry;        
        return default(DateTime);
      }   
    }


    public AuthorizationDecisionItem _AuthorizationDecisionItem { get; protected set;  }

    #endregion Tenduke Access methods


    #region Check and consume

    /// <summary>
    /// Sends every item in one request and stops at the first refused one.
    /// _AuthorizationDecisionItem then holds the refused item, so errorMessage can explain it; when
    /// all are granted it holds the last one. An empty list returns true and leaves it null.
    /// </summary>
    public async Task<bool> checkOutDukeLicense(CHECK_OR_CONSUME check_or_consume)
    {
      _AuthorizationDecisionItem = null;
      var responseType = ResponseType.JWT;
      // Only CHECK_OR_CONSUME.consume, compared by its enum name, asks the server to consume.
      var consume = check_or_consume.ToString() == "consume";
      var decisions = await EntClient.AuthzApi.CheckOrConsumeAsync(authorizedItems, consume, responseType);
      for (int i = 0; i < authorizedItems.Count; i++)
      {
     
        var decision = decisions[i];
        var authorizationDecisionItem  = new AuthorizationDecisionItem(authorizedItems[i], decision);
        _AuthorizationDecisionItem = authorizationDecisionItem;
        if(!authorizationDecisionItem.Granted)
        {
          return false;
        } 
      }
      return true;


    }

    #endregion Check and consume
    /// <summary>
    /// Uses the last decision's "jti" claim as the release id, and returns quietly when there is no
    /// decision or no id. The finally block clears the decision even when the release call throws.
    /// </summary>
    public async Task ReleaseLicense()
    {
      if (_AuthorizationDecisionItem == null)
        return;
      var decision = _AuthorizationDecisionItem.AuthorizationDecision;
      if (decision["jti"] == null)
        return;

      try
      {
        var releaseId = (string)decision["jti"];

        await EntClient.AuthzApi.ReleaseLicenseAsync(releaseId, ResponseType.JWT);
      }
      finally
      {
        _AuthorizationDecisionItem = null;      
      }
    }

    public string  errorMessage()
    {
            if (_AuthorizationDecisionItem != null)
                return _AuthorizationDecisionItem.errorMessage;
            return "";
          
    }

    /// <summary>
    /// Prefers the "name" claim, then given and family name joined by a space, then "anonymous".
    /// For example, given "Ada" with no family name shows "Welcome Ada".
    /// </summary>
    private void ShowWelcomeMessage()
    {
      var name = EntClient.Authorization.AccessTokenResponse.IDToken["name"];
      if (string.IsNullOrEmpty(name))
      {
        var givenName = EntClient.Authorization.AccessTokenResponse.IDToken["given_name"];
        var familyName = EntClient.Authorization.AccessTokenResponse.IDToken["family_name"];
        var displayNameBuilder = new StringBuilder();
        if (!string.IsNullOrEmpty(givenName))
        {
          displayNameBuilder.Append(givenName);
        }
        if (!string.IsNullOrEmpty(familyName))
        {
          if (displayNameBuilder.Length > 0)
            displayNameBuilder.Append(' ');
          displayNameBuilder.Append(familyName);
        }

        name = displayNameBuilder.Length == 0 ? null : displayNameBuilder.ToString();
      }

      name = name ?? "anonymous";

      System.Windows.MessageBox.Show(String.Format("Welcome {0}", name), "Cyvelio license status", MessageBoxButton.OK);
    }

    /// <summary>
    /// Rebuilds the token response with the downloaded signer key and installs it as the client's
    /// authorization. It returns true for any non-empty stored string without checking expiry, and
    /// JSON errors propagate to the caller.
    /// </summary>
    public async Task<bool> UseStoredAuthorization()
    {
      await CreateEntClient();
      bool hasStoredAuthorization = false;
      if (storeAuthorization)
      {
        // Read stored authorization information from registry
        string storedAuthorizationString = ReadAuthorizationInfoStringFromRegistry();

        if (!string.IsNullOrEmpty(storedAuthorizationString))
        {
          dynamic deserializedObject = JsonConvert.DeserializeObject<dynamic>(storedAuthorizationString);
          AccessTokenResponse accessTokenResponse = AccessTokenResponse.FromResponseObject(typeof(AccessTokenResponse), deserializedObject, this.EntClient.OAuthConfig.SignerKey);
          this.EntClient.Authorization = new Tenduke.Client.DefaultBrowser.Authorization.AuthorizationCodeGrant()
          {
            AccessTokenResponse = accessTokenResponse
          };

          hasStoredAuthorization = true;
        }
      }

      return hasStoredAuthorization;
    }

    private byte[] ReadAuthorizationInfoFromRegistry()
    {
      using (RegistryKey key = Registry.CurrentUser.OpenSubKey(REGISTRY_KEY_STORED_AUTHORIZATION))
      {
        if (key == null)
        {
          return null;
        }

        return key.GetValue("StoredAuthorization") as byte[];
      }
    }

    /// <summary>
    /// Returns null when the subkey is missing or the value is not a string.
    /// </summary>
    private string ReadAuthorizationInfoStringFromRegistry()
    {
      using (RegistryKey key = Registry.CurrentUser.OpenSubKey(REGISTRY_KEY_STORED_AUTHORIZATION))
      {
        if (key == null)
        {
          return null;
        }

        return key.GetValue(REGISTRY_VALUE_STORED_AUTHORIZATION) as string;
      }
    }

    /// <summary>
    /// Overwrites any earlier value with the raw response object; it needs an authorized client.
    /// </summary>
    public bool StoreAuthorization()
    {
      bool stored = false;
      if (storeAuthorization)
      {
        // Store current authorization information to registry

        string authorizationResponse = JsonConvert.SerializeObject(EntClient.Authorization.AccessTokenResponse.ResponseObject);
        StoreAuthorizationInfoToRegistry(authorizationResponse);
        stored = true;
      }
      return stored;
    }

    /// <summary>
    /// Releases the license while the client still holds its token, then clears memory, then the
    /// registry. As async void, it cannot be awaited by callers.
    /// </summary>
    public async void ClearAuth()
    {
      await ReleaseLicense();
      await ClearAuthorization();
      ClearStoredAuthorization();
    }

    /// <summary>
    /// Writes an empty string instead of deleting the value, which UseStoredAuthorization reads as
    /// nothing stored. CreateSubKey creates the subkey if it is missing.
    /// </summary>
    public void ClearStoredAuthorization()
    {
      using (RegistryKey key = Registry.CurrentUser.CreateSubKey(REGISTRY_KEY_STORED_AUTHORIZATION))
      {
        key.SetValue(REGISTRY_VALUE_STORED_AUTHORIZATION, string.Empty);
      }
    }

    private void StoreAuthorizationInfoToRegistry(byte[] authorizationInfo)
    {
      using (RegistryKey key = Registry.CurrentUser.CreateSubKey(REGISTRY_KEY_STORED_AUTHORIZATION))
      {
        key.SetValue("StoredAuthorization", authorizationInfo);
      }
    }

    /// <summary>
    /// String overload, used by StoreAuthorization; the value it writes is the one
    /// ReadAuthorizationInfoStringFromRegistry reads.
    /// </summary>
    private void StoreAuthorizationInfoToRegistry(string authorizationInfo)
    {
      using (RegistryKey key = Registry.CurrentUser.CreateSubKey(REGISTRY_KEY_STORED_AUTHORIZATION))
      {
        key.SetValue(REGISTRY_VALUE_STORED_AUTHORIZATION, authorizationInfo);
      }
    }

  }
}
