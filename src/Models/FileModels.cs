/*
 * Plain settings objects with defaults: a Kestrel endpoint URL, mail settings that default to port
 * 25 without SSL, data protection settings and a JWT key. Key and SecretKey start as null, unlike
 * the empty-string defaults used elsewhere.
 */
namespace OBRIVIA.Updater.Models
{
  public class KestrelEndpoint
  {
    public string Url { get; set; } = "";
  }

  public class MailSettings
  {
    public string From { get; set; } = "";
    public string Host { get; set; } = "";
    public int Port { get; set; } = 25;
    public string UserName { get; set; } = "";
    public string Password { get; set; } = "";
    public bool Ssl { get; set; } = false;
    public bool Configured { get; set; }
  }

  public class DataProtectionSettings
  {
    public Guid? Id { get; set; } = default;
    public string Key { get; set; } = default;
  }

  public class JwtSecretKey
  {
    public string SecretKey { get; set; } = default;
  }
}
