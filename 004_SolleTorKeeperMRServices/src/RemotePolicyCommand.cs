/*
 * Immutable remote command holding an id, a free-form type string and a raw JSON payload, which
 * the applicator reads by property aliases.
 */
using System.Text.Json;

namespace SolleTor.Keeper.MR.Services;

public sealed class RemotePolicyCommand
{
    public RemotePolicyCommand(Guid commandId, string commandType, JsonElement payload)
    {
        CommandId = commandId;
        CommandType = commandType;
        Payload = payload;
    }

    public Guid CommandId { get; }

    public string CommandType { get; }

    public JsonElement Payload { get; }
}
