/*
 * Package manager kinds a resolution covers; values are positional, with BOWER as zero.
 */
namespace Peldera.SourceResolver
{
    public enum DependencyType
    {
        BOWER,
        MAVEN,
        NPM,
        NUGET,
        PYTHON,
        GRADLE,
        YARN,
        COMPOSER,
        SBT,
        DOCKER,
        LERNA,
        IVY,
        COCOAPODS,
        CARTHAGE,
        SWIFTPM,
        GOMODULES
    }
}
