/*
 * Request carrying a code that data-annotation validation checks before use.
 */
using System.ComponentModel.DataAnnotations;

namespace Pelnoro.Shared.Amministrazione;

public sealed class ToggleDemoModeRequest
{
    /// <summary>
    /// Required is needed because RegularExpression treats null or empty as valid; together they
    /// accept exactly six ASCII digits, so "012345" passes and "12345" or "12a456" fail.
    /// </summary>
    [Required]
    [RegularExpression("^[0-9]{6}$")]
    public string Codice { get; set; } = string.Empty;
}
