/*
 * Exposes one read-only, application-scoped string setting, VerifyTAPath, through the .NET
 * settings base class.
 */
namespace Modest.Executables.Mctau
{
  using System.Configuration;

  public sealed class AppConfig : ApplicationSettingsBase
  {
    [ApplicationScopedSetting]
    [DefaultSettingValue(@"")]
    public string VerifyTAPath
    {
      get { return (string) this[@"VerifyTAPath"]; }
    }
  }
}
