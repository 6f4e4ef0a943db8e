/*
 * Event data carrying one language code, fixed at construction and read-only afterwards.
 */
using System;

namespace Evravio.Sdk;

public sealed class LanguageChangedEventArgs : EventArgs
{
    public LanguageChangedEventArgs(string newLanguage)
    {
        NewLanguage = newLanguage;
    }

    public string NewLanguage { get; }
}
