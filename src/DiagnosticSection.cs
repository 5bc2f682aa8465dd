/*
 * Collects string key/value fields under a named diagnostic section. Contributors call Add while
 * the section is open. After Complete is called, any further Add throws, which freezes the
 * contents. Readers see the entries through Fields, a ReadOnlyDictionary that wraps the private
 * dictionary, so each addition shows there at once without copying.
 */
using System.Collections.ObjectModel;

namespace Ixvidor.Diagnostics;

/// <summary>
/// Mutable section builder passed to diagnostic contributors.
/// </summary>
public sealed class DiagnosticSection
{
    /// <summary>
    /// The ordinal comparer makes keys case-sensitive, so "Mode" and "mode" are separate entries.
    /// </summary>
    private readonly Dictionary<string, string> _fields = new(StringComparer.Ordinal);
    private bool _completed;

    /// <summary>
    /// Initializes a new instance of the <see cref="DiagnosticSection"/> class.
    /// </summary>
    /// <param name="name">Section name.</param>
    public DiagnosticSection(string name)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        Name = name;
        Fields = new ReadOnlyDictionary<string, string>(_fields);
    }

    /// <summary>
    /// Gets the section name.
    /// </summary>
    /// <value>
    /// Gets the section name.
    /// </value>
    public string Name
    {
        get;
    }

    /// <summary>
    /// Gets the section fields.
    /// </summary>
    /// <value>
    /// Gets the section fields.
    /// </value>
    public IReadOnlyDictionary<string, string> Fields
    {
        get;
    }

    /// <summary>
    /// Adds a diagnostic field to the current section dictionary.
    /// </summary>
    /// <param name="key">Diagnostic field key.</param>
    /// <param name="value">Diagnostic field value.</param>
    public void Add(string key, string? value)
    {
        if (_completed)
        {
            throw new InvalidOperationException("The diagnostic section is already complete.");
        }

        ArgumentException.ThrowIfNullOrWhiteSpace(key);
        // Dictionary.Add throws ArgumentException on a duplicate key. A null value is stored as
        // null; the ! only silences the nullable warning.
        _fields.Add(key, value!);
    }

    /// <summary>
    /// Adds a boolean diagnostic field to the current section dictionary.
    /// </summary>
    /// <param name="key">Diagnostic field key.</param>
    /// <param name="value">Diagnostic field value.</param>
    public void Add(string key, bool value)
    {
        // Lowercase literals are used because bool.ToString() would give "True" or "False".
        Add(key, value ? "true" : "false");
    }

    /// <summary>
    /// Internal, so only code in this assembly can close a section to further additions.
    /// </summary>
    internal void Complete()
    {
        _completed = true;
    }
}
