// Stand-in for the client SDK's key reading: it fetches nothing and gives the public part of
// the stand-in service's own RSA key.
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace Tenduke.Client.Util
{
  public class RSASigningKey
  {
    public RSA RSAKey { get; set; }
  }

  public static class CryptoUtil
  {
    private static readonly RSA ServiceKey = RSA.Create();

    public static Task<RSASigningKey> ReadFirstRsaPublicKey(string url, HttpClient httpClient)
    {
      var publicKey = RSA.Create();
      publicKey.ImportParameters(ServiceKey.ExportParameters(false));
      return Task.FromResult(new RSASigningKey { RSAKey = publicKey });
    }
  }
}
