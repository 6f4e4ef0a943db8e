namespace Evravio.Sdk;

/// <summary>
/// The per-platform widget integration contract: a host implements this against its own UI tree.
/// </summary>
public interface IUiTreeAdapter
{
    /// <summary>
    /// Called to begin integrating with the host's UI tree.
    /// </summary>
    void Start();
    /// <summary>
    /// Receives the newly selected language code.
    /// </summary>
    void OnLanguageChanged(string language);
}
