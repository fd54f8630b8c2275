/*
 * Module type reported during resolution; Unknown is zero and the default, and Pip and Pip3 are
 * separate members.
 */
namespace Peldera.SourceResolver
{
    public enum ResolvingModuleType
    {
        Unknown,
        Npm,
        Yarn,
        Bower,
        Maven,
        Nuget,
        Pip,
        Pip3,
        Gradle,
        Composer,
        Sbt,
        Docker,
        Ivy,
        CocoaPods,
        Carthage,
        SwiftPm,
        GoModules
    }
}
