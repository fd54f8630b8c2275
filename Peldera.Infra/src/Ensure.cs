using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using JetBrains.Annotations;

namespace Peldera.Infra
{
    /// <summary>
    /// Guard clauses for arguments and state. Each check throws when its condition does not hold.
    /// </summary>
    [PublicAPI]
    public static class Ensure
    {
        /// <summary>
        /// Ensures the value is not null.
        /// </summary>
        /// <param name="name">The name of the checked argument</param>
        /// <param name="value">The checked value</param>
        /// <exception cref="ArgumentNullException"><paramref name="value"/> is null</exception>
        [ContractAnnotation("value:null => halt")]
        public static void NotNull<T>([NotNull, InvokerParameterName] string name, [CanBeNull, NoEnumeration] T value)
        {
            // Value types other than nullable ones never compare equal to null, so they always
            // pass.
            if (value == null)
            {
                throw new ArgumentNullException(name);
            }
        }

        /// <summary>
        /// Ensures the string is neither null nor empty.
        /// </summary>
        /// <param name="name">The name of the checked argument</param>
        /// <param name="value">The checked value</param>
        /// <exception cref="ArgumentNullException"><paramref name="value"/> is null</exception>
        /// <exception cref="ArgumentException"><paramref name="value"/> is empty</exception>
        [ContractAnnotation("value:null => halt")]
        public static void NotNullOrEmpty([NotNull, InvokerParameterName] string name, [CanBeNull] string value)
        {
            NotNull(name, value);

            if (value.Length == 0)
            {
                throw new ArgumentException($"Value must not be empty [{name}]", name);
            }
        }

        /// <summary>
        /// Ensures the collection is neither null nor empty.
        /// </summary>
        /// <param name="name">The name of the checked argument</param>
        /// <param name="value">The checked collection</param>
        /// <exception cref="ArgumentNullException"><paramref name="value"/> is null</exception>
        /// <exception cref="ArgumentException"><paramref name="value"/> has no items</exception>
        [ContractAnnotation("value:null => halt")]
        public static void NotNullOrEmpty<T>([NotNull, InvokerParameterName] string name, [CanBeNull] IEnumerable<T> value)
        {
            NotNull(name, value);

            // Any() reads at most one item, so a lazy sequence is not enumerated in full.
            if (!value.Any())
            {
                throw new ArgumentException($"Collection must not be empty [{name}]", name);
            }
        }

        /// <summary>
        /// Ensures the string is not null, empty or made only of white-space characters.
        /// </summary>
        /// <param name="name">The name of the checked argument</param>
        /// <param name="value">The checked value</param>
        /// <exception cref="ArgumentNullException"><paramref name="value"/> is null</exception>
        /// <exception cref="ArgumentException"><paramref name="value"/> is empty or white space</exception>
        [ContractAnnotation("value:null => halt")]
        public static void NotNullOrWhitespace([NotNull, InvokerParameterName] string name, [CanBeNull] string value)
        {
            NotNull(name, value);

            if (string.IsNullOrWhiteSpace(value))
            {
                throw new ArgumentException($"Value must not be empty or white space [{name}]", name);
            }
        }

        /// <summary>
        /// Ensures a condition holds.
        /// </summary>
        /// <param name="name">A description of the checked condition, used in the message</param>
        /// <param name="condition">The condition that must be true</param>
        /// <exception cref="ArgumentException"><paramref name="condition"/> is false</exception>
        [ContractAnnotation("condition:false => halt")]
        public static void That([NotNull] string name, bool condition)
        {
            if (!condition)
            {
                throw new ArgumentException($"Condition not met [{name}]");
            }
        }

        /// <summary>
        /// Ensures the file exists.
        /// </summary>
        /// <param name="path">The path of the file</param>
        /// <exception cref="ArgumentException"><paramref name="path"/> is null, empty or white space</exception>
        /// <exception cref="FileNotFoundException">No file exists at <paramref name="path"/></exception>
        [ContractAnnotation("path:null => halt")]
        public static void FileExists([CanBeNull] string path)
        {
            NotNullOrWhitespace(nameof(path), path);

            // A directory at the path does not count as a file.
            if (!File.Exists(path))
            {
                throw new FileNotFoundException($"File not found [{nameof(path)}={path}]", path);
            }
        }

        /// <summary>
        /// Ensures the directory exists.
        /// </summary>
        /// <param name="path">The path of the directory</param>
        /// <exception cref="ArgumentException"><paramref name="path"/> is null, empty or white space</exception>
        /// <exception cref="DirectoryNotFoundException">No directory exists at <paramref name="path"/></exception>
        [ContractAnnotation("path:null => halt")]
        public static void DirectoryExists([CanBeNull] string path)
        {
            NotNullOrWhitespace(nameof(path), path);

            if (!Directory.Exists(path))
            {
                throw new DirectoryNotFoundException($"Directory not found [{nameof(path)}={path}]");
            }
        }
    }
}
