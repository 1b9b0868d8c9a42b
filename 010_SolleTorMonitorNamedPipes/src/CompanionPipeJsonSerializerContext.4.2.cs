/*
 * Tells System.Text.Json how CompanionPipeRequest and CompanionPipeResponse map to JSON for
 * messages passed over a named pipe, without reflection. CompanionPipeRequestPropInit builds one
 * metadata entry per request property: its value type, a getter, a setter and its snake_case JSON
 * key. The serializer uses these entries to read requests. CompanionPipeRequestSerializeHandler
 * writes a request straight to a Utf8JsonWriter in the same key order and hands nested lists and
 * objects to per-type handlers. The CompanionPipeResponse property resolves response metadata from
 * the context's Options once and caches it. The property array and the direct writer must list the
 * same properties in the same order, or a key can be read but never written.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using System.Collections.Generic;
using SolleTor.Monitor.Contracts;

#nullable enable annotations
#nullable disable warnings

namespace SolleTor.Monitor.NamedPipes
{
    /// <summary>
    /// Source-generated JSON serializer context for companion pipe messages.
    /// Enables AOT-safe, reflection-free serialization for the contract types.
    /// </summary>
    [JsonSourceGenerationOptions(PropertyNameCaseInsensitive = true)]
    [JsonSerializable(typeof(CompanionPipeRequest))]
    [JsonSerializable(typeof(CompanionPipeResponse))]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Text.Json.SourceGeneration", "8.0.14.22922")]
    internal partial class CompanionPipeJsonSerializerContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
                /// <summary>
                /// Returns one JsonPropertyInfo for each of CompanionPipeRequest's 20 serialized
                /// properties. Each one is built from a JsonPropertyInfoValues description and then
                /// bound to options through CreatePropertyInfo, so it picks up this context's
                /// settings and converters. The getter and setter are static lambdas that cast the
                /// object the serializer passes in back to CompanionPipeRequest, so members are
                /// reached by direct calls. Array position sets the order in which metadata-driven
                /// writing emits the keys. That order matches the order
                /// CompanionPipeRequestSerializeHandler writes them in.
                /// </summary>
                private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] CompanionPipeRequestPropInit(global::System.Text.Json.JsonSerializerOptions options)
                {
                    // The length must equal the number of entries filled below. Adding a
                    // twenty-first entry without raising it throws IndexOutOfRangeException at
                    // properties[20]. Raising it without filling the new slot leaves a null entry
                    // in the returned array.
                    var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[20];

                    // The type argument string? fixes the value type, and Converter = null lets
                    // the options' default string converter handle it. JsonPropertyName "command"
                    // is the key on the wire. Because the context options set
                    // PropertyNameCaseInsensitive, reading also accepts "Command" or "COMMAND" for
                    // this property, but writing always emits "command".
                    var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
                    {
                        // IgnoreCondition is left at its default, and the options set no ignore
                        // rule, so the property is never skipped. A request whose Command is null
                        // still carries "command": null when written through this metadata.
                        IsProperty = true,
                        IsPublic = true,
                        IsVirtual = false,
                        DeclaringType = typeof(global::SolleTor.Monitor.Contracts.CompanionPipeRequest),
                        Converter = null,
                        Getter = static obj => ((global::SolleTor.Monitor.Contracts.CompanionPipeRequest)obj).Command,
                        Setter = static (obj, value) => ((global::SolleTor.Monitor.Contracts.CompanionPipeRequest)obj).Command = value!,
                        IgnoreCondition = default,
                        HasJsonInclude = false,
                        IsExtensionData = false,
                        NumberHandling = default,
                        PropertyName = "Command",
                        JsonPropertyName = "command"
                    };
                    // Binding to options here is what lets the reader match the "command" key and
                    // call the Setter. The ! in the Setter only silences nullability warnings, so
                    // a JSON null for "command" still stores null in Command.
                    properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);
                    // The key "tracking_key" is a fixed literal and is not produced by a naming
                    // policy. Case-insensitive matching ignores letter case but not underscores,
                    // so a peer that sends "trackingKey" does not bind to TrackingKey, and the
                    // property keeps whatever value the object was created with.
                    var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
                    {
                        IsProperty = true,
                        IsPublic = true,
                        IsVirtual = false,
                        DeclaringType = typeof(global::SolleTor.Monitor.Contracts.CompanionPipeRequest),
                        Converter = null,
                        Getter = static obj => ((global::SolleTor.Monitor.Contracts.CompanionPipeRequest)obj).TrackingKey,
                        Setter = static (obj, value) => ((global::SolleTor.Monitor.Contracts.CompanionPipeRequest)obj).TrackingKey = value!,
                        IgnoreCondition = default,
                        HasJsonInclude = false,
                        IsExtensionData = false,
                        NumberHandling = default,
                        PropertyName = "TrackingKey",
                        JsonPropertyName = "tracking_key"
                    };
                    // Slot 1 matches the second key the direct writer emits. Each index in this
                    // method and each line in the serialize handler must name the same property at
                    // the same position.
                    properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);
                    var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
                    {
                        IsProperty = true,
                        IsPublic = true,
                        IsVirtual = false,
                        DeclaringType = typeof(global::SolleTor.Monitor.Contracts.CompanionPipeRequest),
                        Converter = null,
                        Getter = static obj => ((global::SolleTor.Monitor.Contracts.CompanionPipeRequest)obj).Action,
                        Setter = static (obj, value) => ((global::SolleTor.Monitor.Contracts.CompanionPipeRequest)obj).Action = value!,
                        IgnoreCondition = default,
                        HasJsonInclude = false,
                        IsExtensionData = false,
                        NumberHandling = default,
                        PropertyName = "Action",
                        JsonPropertyName = "action"
                    };
                    // Like every string entry here, the default string converter requires a JSON
                    // string or null for "action". A number such as 3 under this key makes reading
                    // fail rather than being turned into "3".
                    properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info2);
                    var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
                    {
                        IsProperty = true,
                        IsPublic = true,
                        IsVirtual = false,
                        DeclaringType = typeof(global::SolleTor.Monitor.Contracts.CompanionPipeRequest),
                        Converter = null,
                        Getter = static obj => ((global::SolleTor.Monitor.Contracts.CompanionPipeRequest)obj).CommandId,
                        Setter = static (obj, value) => ((global::SolleTor.Monitor.Contracts.CompanionPipeRequest)obj).CommandId = value!,
                        IgnoreCondition = default,
                        HasJsonInclude = false,
                        IsExtensionData = false,
                        NumberHandling = default,
                        PropertyName = "CommandId",
                        JsonPropertyName = "command_id"
                    };
                    // CommandId is carried as text, so a value such as "42" stays a string on both
                    // sides and is never parsed as a number.
                    properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info3);
                    var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
                    {
                        IsProperty = true,
                        IsPublic = true,
                        IsVirtual = false,
                        DeclaringType = typeof(global::SolleTor.Monitor.Contracts.CompanionPipeRequest),
                        Converter = null,
                        Getter = static obj => ((global::SolleTor.Monitor.Contracts.CompanionPipeRequest)obj).ExecutablePath,
                        Setter = static (obj, value) => ((global::SolleTor.Monitor.Contracts.CompanionPipeRequest)obj).ExecutablePath = value!,
                        IgnoreCondition = default,
                        HasJsonInclude = false,
                        IsExtensionData = false,
                        NumberHandling = default,
                        PropertyName = "ExecutablePath",
                        JsonPropertyName = "executable_path"
                    };
                    properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info4);
                    // The int? entries sit at indices 5 to 9, 13 and 14, and their setters carry
                    // no ! because a nullable value type needs no suppression. When reading, an
                    // absent key leaves the property as constructed, an explicit null stores null,
                    // and "remaining_seconds": 90 stores 90.
                    var info5 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int?>
                    {
                        // NumberHandling is default and the options shown set no number handling,
                        // so "remaining_seconds" must be a JSON number. Reading "90" in quotes
                        // fails instead of storing 90.
                        IsProperty = true,
                        IsPublic = true,
                        IsVirtual = false,
                        DeclaringType = typeof(global::SolleTor.Monitor.Contracts.CompanionPipeRequest),
                        Converter = null,
                        Getter = static obj => ((global::SolleTor.Monitor.Contracts.CompanionPipeRequest)obj).RemainingSeconds,
                        Setter = static (obj, value) => ((global::SolleTor.Monitor.Contracts.CompanionPipeRequest)obj).RemainingSeconds = value,
                        IgnoreCondition = default,
                        HasJsonInclude = false,
                        IsExtensionData = false,
                        NumberHandling = default,
                        PropertyName = "RemainingSeconds",
                        JsonPropertyName = "remaining_seconds"
                    };
                    properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info5);
                    var info6 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int?>
                    {
                        IsProperty = true,
                        IsPublic = true,
                        IsVirtual = false,
                        DeclaringType = typeof(global::SolleTor.Monitor.Contracts.CompanionPipeRequest),
                        Converter = null,
                        Getter = static obj => ((global::SolleTor.Monitor.Contracts.CompanionPipeRequest)obj).WindowSeconds,
                        Setter = static (obj, value) => ((global::SolleTor.Monitor.Contracts.CompanionPipeRequest)obj).WindowSeconds = value,
                        IgnoreCondition = default,
                        HasJsonInclude = false,
                        IsExtensionData = false,
                        NumberHandling = default,
                        PropertyName = "WindowSeconds",
                        JsonPropertyName = "window_seconds"
                    };
                    // Slot 6 pairs WindowSeconds with "window_seconds". The direct writer emits
                    // this key right after "remaining_seconds", matching this order.
                    properties[6] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info6);
                    var info7 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int?>
                    {
                        IsProperty = true,
                        IsPublic = true,
                        IsVirtual = false,
                        DeclaringType = typeof(global::SolleTor.Monitor.Contracts.CompanionPipeRequest),
                        Converter = null,
                        Getter = static obj => ((global::SolleTor.Monitor.Contracts.CompanionPipeRequest)obj).UnlockCount,
                        Setter = static (obj, value) => ((global::SolleTor.Monitor.Contracts.CompanionPipeRequest)obj).UnlockCount = value,
                        IgnoreCondition = default,
                        HasJsonInclude = false,
                        IsExtensionData = false,
                        NumberHandling = default,
                        PropertyName = "UnlockCount",
                        JsonPropertyName = "unlock_count"
                    };
                    properties[7] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info7);
                    var info8 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int?>
                    {
                        IsProperty = true,
                        IsPublic = true,
                        IsVirtual = false,
                        DeclaringType = typeof(global::SolleTor.Monitor.Contracts.CompanionPipeRequest),
                        Converter = null,
                        Getter = static obj => ((global::SolleTor.Monitor.Contracts.CompanionPipeRequest)obj).ForegroundProcessId,
                        Setter = static (obj, value) => ((global::SolleTor.Monitor.Contracts.CompanionPipeRequest)obj).ForegroundProcessId = value,
                        IgnoreCondition = default,
                        HasJsonInclude = false,
                        IsExtensionData = false,
                        NumberHandling = default,
                        PropertyName = "ForegroundProcessId",
                        JsonPropertyName = "foreground_process_id"
                    };
                    // ForegroundProcessId is an int? and not a required int, so a request can
                    // leave it out or send null. Reading such a request then gives null, not 0.
                    properties[8] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info8);
                    var info9 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int?>
                    {
                        IsProperty = true,
                        IsPublic = true,
                        IsVirtual = false,
                        DeclaringType = typeof(global::SolleTor.Monitor.Contracts.CompanionPipeRequest),
                        Converter = null,
                        Getter = static obj => ((global::SolleTor.Monitor.Contracts.CompanionPipeRequest)obj).IdleSeconds,
                        Setter = static (obj, value) => ((global::SolleTor.Monitor.Contracts.CompanionPipeRequest)obj).IdleSeconds = value,
                        IgnoreCondition = default,
                        HasJsonInclude = false,
                        IsExtensionData = false,
                        NumberHandling = default,
                        PropertyName = "IdleSeconds",
                        JsonPropertyName = "idle_seconds"
                    };
                    properties[9] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info9);
                    var info10 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
                    {
                        IsProperty = true,
                        IsPublic = true,
                        IsVirtual = false,
                        DeclaringType = typeof(global::SolleTor.Monitor.Contracts.CompanionPipeRequest),
                        Converter = null,
                        Getter = static obj => ((global::SolleTor.Monitor.Contracts.CompanionPipeRequest)obj).UserSid,
                        Setter = static (obj, value) => ((global::SolleTor.Monitor.Contracts.CompanionPipeRequest)obj).UserSid = value!,
                        IgnoreCondition = default,
                        HasJsonInclude = false,
                        IsExtensionData = false,
                        NumberHandling = default,
                        PropertyName = "UserSid",
                        JsonPropertyName = "user_sid"
                    };
                    // UserSid, AppName and Message, in slots 10 to 12, are plain strings with no
                    // custom converter. Any text, including an empty string, is stored as is.
                    properties[10] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info10);
                    var info11 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
                    {
                        IsProperty = true,
                        IsPublic = true,
                        IsVirtual = false,
                        DeclaringType = typeof(global::SolleTor.Monitor.Contracts.CompanionPipeRequest),
                        Converter = null,
                        Getter = static obj => ((global::SolleTor.Monitor.Contracts.CompanionPipeRequest)obj).AppName,
                        Setter = static (obj, value) => ((global::SolleTor.Monitor.Contracts.CompanionPipeRequest)obj).AppName = value!,
                        IgnoreCondition = default,
                        HasJsonInclude = false,
                        IsExtensionData = false,
                        NumberHandling = default,
                        PropertyName = "AppName",
                        JsonPropertyName = "app_name"
                    };
                    properties[11] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info11);
                    var info12 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
                    {
                        IsProperty = true,
                        IsPublic = true,
                        IsVirtual = false,
                        DeclaringType = typeof(global::SolleTor.Monitor.Contracts.CompanionPipeRequest),
                        Converter = null,
                        Getter = static obj => ((global::SolleTor.Monitor.Contracts.CompanionPipeRequest)obj).Message,
                        Setter = static (obj, value) => ((global::SolleTor.Monitor.Contracts.CompanionPipeRequest)obj).Message = value!,
                        IgnoreCondition = default,
                        HasJsonInclude = false,
                        IsExtensionData = false,
                        NumberHandling = default,
                        PropertyName = "Message",
                        JsonPropertyName = "message"
                    };
                    properties[12] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info12);
                    // ApprovedUntilSeconds follows the same int? rules as the other counters: null
                    // stays null, and a number must be a JSON number within the Int32 range. A
                    // value such as 3000000000 makes reading fail.
                    var info13 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int?>
                    {
                        IsProperty = true,
                        IsPublic = true,
                        IsVirtual = false,
                        DeclaringType = typeof(global::SolleTor.Monitor.Contracts.CompanionPipeRequest),
                        Converter = null,
                        Getter = static obj => ((global::SolleTor.Monitor.Contracts.CompanionPipeRequest)obj).ApprovedUntilSeconds,
                        Setter = static (obj, value) => ((global::SolleTor.Monitor.Contracts.CompanionPipeRequest)obj).ApprovedUntilSeconds = value,
                        IgnoreCondition = default,
                        HasJsonInclude = false,
                        IsExtensionData = false,
                        NumberHandling = default,
                        PropertyName = "ApprovedUntilSeconds",
                        JsonPropertyName = "approved_until_seconds"
                    };
                    properties[13] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info13);
                    var info14 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int?>
                    {
                        IsProperty = true,
                        IsPublic = true,
                        IsVirtual = false,
                        DeclaringType = typeof(global::SolleTor.Monitor.Contracts.CompanionPipeRequest),
                        Converter = null,
                        Getter = static obj => ((global::SolleTor.Monitor.Contracts.CompanionPipeRequest)obj).RequestedMinutes,
                        Setter = static (obj, value) => ((global::SolleTor.Monitor.Contracts.CompanionPipeRequest)obj).RequestedMinutes = value,
                        IgnoreCondition = default,
                        HasJsonInclude = false,
                        IsExtensionData = false,
                        NumberHandling = default,
                        PropertyName = "RequestedMinutes",
                        JsonPropertyName = "requested_minutes"
                    };
                    properties[14] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info14);
                    // A List<CompanionWindowState> reads from a JSON array. [] gives an empty
                    // list, null gives a null WindowStates, and each element is read with
                    // CompanionWindowState's own metadata from the same options. The Setter
                    // assigns a newly built list, so reading replaces any list the object already
                    // held instead of adding to it.
                    var info15 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.List<global::SolleTor.Monitor.Contracts.CompanionWindowState>?>
                    {
                        IsProperty = true,
                        IsPublic = true,
                        IsVirtual = false,
                        DeclaringType = typeof(global::SolleTor.Monitor.Contracts.CompanionPipeRequest),
                        Converter = null,
                        Getter = static obj => ((global::SolleTor.Monitor.Contracts.CompanionPipeRequest)obj).WindowStates,
                        Setter = static (obj, value) => ((global::SolleTor.Monitor.Contracts.CompanionPipeRequest)obj).WindowStates = value!,
                        IgnoreCondition = default,
                        HasJsonInclude = false,
                        IsExtensionData = false,
                        NumberHandling = default,
                        PropertyName = "WindowStates",
                        JsonPropertyName = "window_states"
                    };
                    properties[15] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info15);
                    // WebVisits behaves like WindowStates: a JSON array becomes a new
                    // List<CompanionWebVisit> assigned through the Setter, and null stays null.
                    var info16 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.List<global::SolleTor.Monitor.Contracts.CompanionWebVisit>?>
                    {
                        IsProperty = true,
                        IsPublic = true,
                        IsVirtual = false,
                        DeclaringType = typeof(global::SolleTor.Monitor.Contracts.CompanionPipeRequest),
                        Converter = null,
                        Getter = static obj => ((global::SolleTor.Monitor.Contracts.CompanionPipeRequest)obj).WebVisits,
                        Setter = static (obj, value) => ((global::SolleTor.Monitor.Contracts.CompanionPipeRequest)obj).WebVisits = value!,
                        IgnoreCondition = default,
                        HasJsonInclude = false,
                        IsExtensionData = false,
                        NumberHandling = default,
                        PropertyName = "WebVisits",
                        JsonPropertyName = "web_visits"
                    };
                    properties[16] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info16);
                    // A single nested object and not a list: "web_guard_liveness" must be a JSON
                    // object or null. Its fields are read through CompanionWebGuardLiveness's own
                    // metadata under the same case-insensitive options.
                    var info17 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::SolleTor.Monitor.Contracts.CompanionWebGuardLiveness?>
                    {
                        IsProperty = true,
                        IsPublic = true,
                        IsVirtual = false,
                        DeclaringType = typeof(global::SolleTor.Monitor.Contracts.CompanionPipeRequest),
                        Converter = null,
                        Getter = static obj => ((global::SolleTor.Monitor.Contracts.CompanionPipeRequest)obj).WebGuardLiveness,
                        Setter = static (obj, value) => ((global::SolleTor.Monitor.Contracts.CompanionPipeRequest)obj).WebGuardLiveness = value!,
                        IgnoreCondition = default,
                        HasJsonInclude = false,
                        IsExtensionData = false,
                        NumberHandling = default,
                        PropertyName = "WebGuardLiveness",
                        JsonPropertyName = "web_guard_liveness"
                    };
                    properties[17] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info17);
                    // WebVerdictResult is another nested object slot. An absent key leaves it as
                    // constructed, and an explicit null clears it.
                    var info18 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::SolleTor.Monitor.Contracts.CompanionWebVerdictResult?>
                    {
                        IsProperty = true,
                        IsPublic = true,
                        IsVirtual = false,
                        DeclaringType = typeof(global::SolleTor.Monitor.Contracts.CompanionPipeRequest),
                        Converter = null,
                        Getter = static obj => ((global::SolleTor.Monitor.Contracts.CompanionPipeRequest)obj).WebVerdictResult,
                        Setter = static (obj, value) => ((global::SolleTor.Monitor.Contracts.CompanionPipeRequest)obj).WebVerdictResult = value!,
                        IgnoreCondition = default,
                        HasJsonInclude = false,
                        IsExtensionData = false,
                        NumberHandling = default,
                        PropertyName = "WebVerdictResult",
                        JsonPropertyName = "web_verdict_result"
                    };
                    properties[18] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info18);
                    // The last entry fills index 19, the highest index the 20-element array
                    // allows.
                    var info19 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::SolleTor.Monitor.Contracts.CompanionGuidanceResponse?>
                    {
                        IsProperty = true,
                        IsPublic = true,
                        IsVirtual = false,
                        DeclaringType = typeof(global::SolleTor.Monitor.Contracts.CompanionPipeRequest),
                        Converter = null,
                        Getter = static obj => ((global::SolleTor.Monitor.Contracts.CompanionPipeRequest)obj).GuidanceResponse,
                        Setter = static (obj, value) => ((global::SolleTor.Monitor.Contracts.CompanionPipeRequest)obj).GuidanceResponse = value!,
                        IgnoreCondition = default,
                        HasJsonInclude = false,
                        IsExtensionData = false,
                        NumberHandling = default,
                        PropertyName = "GuidanceResponse",
                        JsonPropertyName = "guidance_response"
                    };
                    properties[19] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info19);
                    // Every slot from 0 to 19 has been filled at this point, so the array holds no
                    // null entries.
                    return properties;
                }

        /// <summary>
        /// Writes a request straight to the writer without looking up per-property metadata, and
        /// emits all 20 keys in the same order as the array above. A null request produces the
        /// single token null instead of an object. For example, a request with only Command =
        /// "ping" set produces {"command":"ping","tracking_key":null, … ,"guidance_response":null},
        /// with every other key present and null.
        /// </summary>
        private void CompanionPipeRequestSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::SolleTor.Monitor.Contracts.CompanionPipeRequest? value)
        {
            // Returning right after WriteNullValue keeps the writer's state consistent. Without
            // this branch, value.Command would throw NullReferenceException for a null request.
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            // This WriteStartObject is paired with the WriteEndObject at the end. Returning in
            // between would leave the object open, and a later write would find the writer inside
            // an unfinished object.
            writer.WriteStartObject();
            // WriteString writes JSON null when the string is null. The string keys therefore
            // always appear, matching the default ignore condition in the metadata.
            writer.WriteString(PropName_command, value.Command);
            writer.WriteString(PropName_tracking_key, value.TrackingKey);
            writer.WriteString(PropName_action, value.Action);
            writer.WriteString(PropName_command_id, value.CommandId);
            writer.WriteString(PropName_executable_path, value.ExecutablePath);
            // An int? takes two steps. WritePropertyName emits the key, then the serializer writes
            // the value with the NullableInt32 metadata, giving 90 for 90 and null for null. The
            // key must come first because a bare value inside an object is invalid JSON.
            writer.WritePropertyName(PropName_remaining_seconds);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.RemainingSeconds, global::SolleTor.Monitor.NamedPipes.CompanionPipeJsonSerializerContext.NullableInt32);
            writer.WritePropertyName(PropName_window_seconds);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.WindowSeconds, global::SolleTor.Monitor.NamedPipes.CompanionPipeJsonSerializerContext.NullableInt32);
            writer.WritePropertyName(PropName_unlock_count);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.UnlockCount, global::SolleTor.Monitor.NamedPipes.CompanionPipeJsonSerializerContext.NullableInt32);
            writer.WritePropertyName(PropName_foreground_process_id);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.ForegroundProcessId, global::SolleTor.Monitor.NamedPipes.CompanionPipeJsonSerializerContext.NullableInt32);
            writer.WritePropertyName(PropName_idle_seconds);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.IdleSeconds, global::SolleTor.Monitor.NamedPipes.CompanionPipeJsonSerializerContext.NullableInt32);
            // Back to single-call string writes for user_sid, app_name and message, in the same
            // order as array slots 10 to 12.
            writer.WriteString(PropName_user_sid, value.UserSid);
            writer.WriteString(PropName_app_name, value.AppName);
            writer.WriteString(PropName_message, value.Message);
            // The same two-step pattern as the other counters. Dropping either line would either
            // leave a dangling key or write a value with no key.
            writer.WritePropertyName(PropName_approved_until_seconds);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.ApprovedUntilSeconds, global::SolleTor.Monitor.NamedPipes.CompanionPipeJsonSerializerContext.NullableInt32);
            writer.WritePropertyName(PropName_requested_minutes);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.RequestedMinutes, global::SolleTor.Monitor.NamedPipes.CompanionPipeJsonSerializerContext.NullableInt32);
            // Each nested handler continues writing into the same writer right after its key. It
            // must write exactly one value (an array, an object or null) for the enclosing object
            // to stay well formed.
            writer.WritePropertyName(PropName_window_states);
            ListCompanionWindowStateSerializeHandler(writer, value.WindowStates);
            writer.WritePropertyName(PropName_web_visits);
            ListCompanionWebVisitSerializeHandler(writer, value.WebVisits);
            writer.WritePropertyName(PropName_web_guard_liveness);
            // The nested objects go through their own handlers here instead of
            // JsonSerializer.Serialize, so they are written in the same direct style as the outer
            // object.
            CompanionWebGuardLivenessSerializeHandler(writer, value.WebGuardLiveness);
            writer.WritePropertyName(PropName_web_verdict_result);
            CompanionWebVerdictResultSerializeHandler(writer, value.WebVerdictResult);
            writer.WritePropertyName(PropName_guidance_response);
            CompanionGuidanceResponseSerializeHandler(writer, value.GuidanceResponse);
            // Closes the object opened above. After this call the writer holds one complete
            // request object.
            writer.WriteEndObject();
        }

        /// <summary>
        /// Gives callers the metadata to pass to JsonSerializer for reading or writing a
        /// CompanionPipeResponse. The nullable type argument lets a null response be handled as
        /// well.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SolleTor.Monitor.Contracts.CompanionPipeResponse?> CompanionPipeResponse
        {
            // The first read asks Options.GetTypeInfo for the response type, casts the result to
            // the typed JsonTypeInfo and stores it in _CompanionPipeResponse. Later reads return
            // the stored instance without resolving again. The ??= check and the assignment take
            // no lock.
            get => _CompanionPipeResponse ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SolleTor.Monitor.Contracts.CompanionPipeResponse?>)Options.GetTypeInfo(typeof(global::SolleTor.Monitor.Contracts.CompanionPipeResponse));
        }
    }
}
#nullable restore
