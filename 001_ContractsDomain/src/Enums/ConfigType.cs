namespace Contracts.Domain.Enums;

/// <summary>
/// Identifies which configuration file within the workspace Configs folder.
/// </summary>
public enum ConfigType
{
    /// <summary>Frontend tool config - defines how frontend changes are validated.</summary>
    FrontEnd,

    /// <summary>Backend tool config - defines how backend changes are validated.</summary>
    BackEnd,

    /// <summary>A project or environment value: backend app setting, frontend env variable, environment setting, or enum.</summary>
    AppSetting,
    EnvVar,
    EnvironmentSetting,
    Enum
}
