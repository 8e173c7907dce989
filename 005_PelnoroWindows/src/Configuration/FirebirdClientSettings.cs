/*
 * Holds one Firebird connection, with validation attributes that require server, database, user
 * and password and keep the port within 1 to 65535.
 */
using System.ComponentModel.DataAnnotations;

namespace Pelnoro.Windows.Configuration;

/// <summary>
/// The connection to the office's Firebird database, as edited in ConnectionSetup and kept by
/// WindowsSettingsStore.
/// </summary>
public sealed class FirebirdClientSettings
{
    [Required(ErrorMessage = "Indica il server Firebird.")]
    public string Server { get; set; } = string.Empty;

    /// <summary>
    /// Defaults to 3050, Firebird's standard port.
    /// </summary>
    [Range(1, 65535, ErrorMessage = "La porta deve essere compresa tra 1 e 65535.")]
    public int Port { get; set; } = 3050;

    [Required(ErrorMessage = "Indica l'alias o il percorso del database.")]
    public string Database { get; set; } = string.Empty;

    [Required(ErrorMessage = "Indica l'utente Firebird.")]
    public string User { get; set; } = string.Empty;

    [Required(ErrorMessage = "Indica la password Firebird.")]
    public string Password { get; set; } = string.Empty;

    /// <summary>
    /// Charset and timeout carry no validation; a deserialized file that lacks them keeps these
    /// defaults.
    /// </summary>
    public string Charset { get; set; } = "UTF8";

    public int ConnectionTimeoutSeconds { get; set; } = 15;
}
