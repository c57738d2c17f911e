/*
 * Ares language ids stored as a byte enum. Each member takes its number from the
 * ICallisto.Language member of the same name, so casting a LanguageCode to Language, or back,
 * keeps both name and number.
 */
using ICallisto;

namespace callisto
{
    /// <summary>
    /// Ares language ids, sent in MyFeatures; the same numbers as ICallisto.Language.
    /// </summary>
    enum LanguageCode : byte
    {
        Arabic = Language.Arabic,
        Chinese = Language.Chinese,
        Czech = Language.Czech,
        Danish = Language.Danish,
        Deutsch = Language.Deutsch,
        English = Language.English,
        Finnish = Language.Finnish,
        Français = Language.Français,
        Greek = Language.Greek,
        Hebrew = Language.Hebrew,
        Italian = Language.Italian,
        Korean = Language.Korean,
        Magyar = Language.Magyar,
        Nederlands = Language.Nederlands,
        Norwegian = Language.Norwegian,
        Polish = Language.Polish,
        Português = Language.Português,
        Russian = Language.Russian,
        Spanish = Language.Spanish
    }
}
