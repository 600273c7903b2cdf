/*
 * Contract that takes the whole message history and the available tools and asynchronously returns
 * one exchange.
 */
namespace MesMissions.Core.Ia;

public interface IClientConversationIa {
    Task<EchangeIa> ConverserAsync(ConfigurationIa configuration, IReadOnlyList<MessageIa> historique, IReadOnlyList<OutilIa> outils);
}
