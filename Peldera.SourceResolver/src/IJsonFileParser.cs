/*
 * JSON contract: parse a file or string into a type, or test for an object.
 */
namespace Peldera.SourceResolver
{
    public interface IJsonFileParser
    {
        T Parse<T>(string filePath);

        T ParseString<T>(string serializedObject);

        bool IsJsonObject(string jsonString);
    }
}
