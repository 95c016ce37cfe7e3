/*
 * Handles a JSON message from web content, gated by a required ProductAccess.
 */
using System.Threading.Tasks;
using MELVINIX.Common.Enums;
using System.Text.Json;
using MELVINIX.Core.Core;

namespace MELVINIX.Core.Common.Interface;

public interface IWebMessageHandler
{
    ProductAccess ProductAccess { get; }
    Task HandleAsync(JsonElement data);
}
