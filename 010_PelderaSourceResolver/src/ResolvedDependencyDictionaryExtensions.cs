using System.Collections.Generic;

namespace Peldera.SourceResolver
{
    public static class ResolvedDependencyDictionaryExtensions
    {
        public static void AddOrMergeValue(this IDictionary<ResolvedDependencyId, ResolvedDependencyV1> dictionary, ResolvedDependencyV1 newEntry)
        {
            if (dictionary.ContainsKey(newEntry.Id))
            {
                newEntry.Children.ForEach(c => dictionary[newEntry.Id].AddChild(c));
                dictionary[newEntry.Id].IsDirect = dictionary[newEntry.Id].IsDirect ? dictionary[newEntry.Id].IsDirect : newEntry.IsDirect;
                dictionary[newEntry.Id].IsDevelopment = dictionary[newEntry.Id].IsDevelopment && newEntry.IsDevelopment;

                if (newEntry.ResolvingModuleType == ResolvingModuleType.Nuget)
                {
                    foreach (var f in newEntry.TargetFrameworks)
                    {
                        dictionary[newEntry.Id].TargetFrameworks.Add(f);
                    }
                }
            }
            else
            {
                dictionary[newEntry.Id] = newEntry;
            }
        }
    }
}
