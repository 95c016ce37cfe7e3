namespace CyviNor.Enums;

/// <summary>
/// The content type that the held <see cref="ITranslator"/> will be used to translate.
/// This avoids different data types from being mixed up.
/// </summary>
public enum TranslationContext
{
    /// <summary>
    /// Content of this type is a description.
    /// </summary>
    Description
}
