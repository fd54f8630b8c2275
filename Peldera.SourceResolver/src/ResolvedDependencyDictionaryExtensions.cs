/*
 * Folds one resolved dependency into a dictionary of dependencies, merging it into any stored
 * entry whose id prints the same text instead of adding a duplicate.
 */
using System.Collections.Generic;
using System.Linq;
using MoreLinq;

namespace Peldera.SourceResolver
{
    public static class ResolvedDependencyDictionaryExtensions
    {
        /// <summary>
        /// Entries of one package, its name and version, merge whatever their node ids, since every
        /// id made anew gets a node id of its own; so do the children they name.
        /// </summary>
        public static void AddOrMergeValue(this IDictionary<ResolvedDependencyId, ResolvedDependencyV1> dictionary, ResolvedDependencyV1 newEntry)
        {
            // Keys are matched on their ToString text, not on key equality, which means a linear
            // scan over every key for each call.
            var key = dictionary.Keys.FirstOrDefault(id => id.ToString() == newEntry.Id.ToString());
            if (key != null)
            {
                // Only children whose text is not already among the stored entry's children are
                // appended, so merging the same entry twice adds nothing.
                newEntry.Children.Where(c => dictionary[key].Children.All(child => child.ToString() != c.ToString()))
                    .ForEach(c => dictionary[key].AddChild(c));
                // Directness is sticky: once either entry is direct, the stored one stays direct.
                // A development flag survives only while both entries are development.
                dictionary[key].IsDirect = dictionary[key].IsDirect ? dictionary[key].IsDirect : newEntry.IsDirect;
                dictionary[key].IsDevelopment = dictionary[key].IsDevelopment && newEntry.IsDevelopment;

                // Target frameworks are carried over only for NuGet entries, added into the stored
                // entry's collection.
                if (newEntry.ResolvingModuleType == ResolvingModuleType.Nuget)
                {
                    foreach (var f in newEntry.TargetFrameworks)
                    {
                        dictionary[key].TargetFrameworks.Add(f);
                    }
                }
            }
            else
            {
                // With no text match, the new entry is stored under its own id.
                dictionary[newEntry.Id] = newEntry;
            }
        }
    }
}
