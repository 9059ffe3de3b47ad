using System.Diagnostics.CodeAnalysis;

namespace IxlaZo.Shared;

public enum DeployEnvironment
{
    Local,
    Staging,
    Production
}

public enum FeatureName
{
    AIClashTitleUpdate,
    AIClashAssistant,
    CoordinationSetupAutomation,
    RevitModeller
}
