/*
 * Contract for a named client that sends one prompt asynchronously and returns text.
 */
namespace MesMissions.Core.Ia;

public interface IClientIa {
    string Nom { get; }

    Task<string> EnvoyerAsync(ConfigurationIa configuration, string prompt);
}
