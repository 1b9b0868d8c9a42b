/*
 * Supplies System.Text.Json with metadata and writers for the companion contract types, mapping
 * each PascalCase property to a snake_case JSON key. For each type, a public property fetches its
 * JsonTypeInfo from Options on first use and caches it. A Create_ method builds that info unless a
 * runtime converter takes over. It wires a parameterless constructor, a PropInit method listing
 * per-property getters and setters, and a SerializeHandler that writes the object directly.
 * Reading fills objects through the PropInit setters, while writing can go straight through the
 * handlers, so keys and fields must be kept in step between the two.
 */
#pragma warning disable CS0618 // Type or member is obsolete
#pragma warning disable CS1591 // Missing XML comment for publicly visible type or member
#pragma warning disable SA1402 // File may only contain a single type
#nullable disable annotations // Compiler-generated code doesn't try to putatively annotate types.
#nullable disable warnings // Compiler-generated code uses unconstrained type parameters

namespace SolleTor.Monitor.NamedPipes
{
    using global::SolleTor.Monitor.Contracts;
    using global::System;
    using global::System.Buffers;
    using global::System.Buffers.Text;
    using global::System.Collections.Generic;
    using global::System.Collections.Immutable;
    using global::System.Globalization;
    using global::System.Runtime.CompilerServices;
    using global::System.Text.Encodings.Web;
    using global::System.Text.Json;
    using global::System.Text.Json.Serialization;
    using global::System.Text.Json.Serialization.Converters;
    using global::System.Text.Json.Serialization.Metadata;

    partial class CompanionPipeJsonSerializerContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        /// <summary>
        /// Writes a CompanionControlResult as one flat JSON object with keys in a fixed order. It
        /// does not consult per-property metadata, so a property added to the type is left out of
        /// the output until a matching write call is added here.
        /// </summary>
        private void CompanionControlResultSerializeHandler(Utf8JsonWriter writer, global::SolleTor.Monitor.Contracts.CompanionControlResult value)
        {
            // A null reference becomes the JSON literal null rather than an empty object, and
            // nothing else is written for it.
            if (value == null)
            {
                writer.WriteNullValue();
                // Returning here keeps WriteStartObject from running, so a null input never leaves
                // the writer holding an unclosed object.
                return;
            }

            // Every write between this call and WriteEndObject lands inside this one object; the
            // end call must stay last or the writer is left mid-object.
            writer.WriteStartObject();
            // Utf8JsonWriter writes a null string value as JSON null, so a missing TrackingKey
            // still produces the key tracking_key with the value null.
            writer.WriteString(PropName_tracking_key, value.TrackingKey);
            writer.WriteString(PropName_display_name, value.DisplayName);
            writer.WriteString(PropName_action, value.Action);
            // Counts go out as bare JSON numbers. For example, a TargetedProcessCount of 3 and an
            // AffectedProcessCount of 2 write
            // "targeted_process_count":3,"affected_process_count":2. Nothing here checks how the
            // two relate.
            writer.WriteNumber(PropName_targeted_process_count, value.TargetedProcessCount);
            writer.WriteNumber(PropName_affected_process_count, value.AffectedProcessCount);
            // Succeeded is written as true or false on its own; it is not cross-checked against
            // Outcome or Message, which are written as plain strings.
            writer.WriteBoolean(PropName_succeeded, value.Succeeded);
            writer.WriteString(PropName_message, value.Message);
            writer.WriteString(PropName_outcome, value.Outcome);
            // RequestId is written last in the object; readers that match keys by name do not
            // depend on this position.
            writer.WriteString(PropName_request_id, value.RequestId);
            // Closes the object opened above, returning the writer to the depth it had before the
            // call.
            writer.WriteEndObject();
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SolleTor.Monitor.Contracts.CompanionDeviceLockCommand> CompanionDeviceLockCommand
        {
            // The first read asks Options for the type info, casts it and stores it in the backing
            // field; later reads return the stored instance. If two threads read at once, both can
            // do the lookup, and the later assignment wins. The cast throws if Options returns
            // info for another type.
            get => _CompanionDeviceLockCommand ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SolleTor.Monitor.Contracts.CompanionDeviceLockCommand>)Options.GetTypeInfo(typeof(global::SolleTor.Monitor.Contracts.CompanionDeviceLockCommand));
        }

        /// <summary>
        /// Builds the contract for CompanionDeviceLockCommand against the given options. When a
        /// converter for the type is found at runtime, that converter's info is returned instead of
        /// the object description below.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SolleTor.Monitor.Contracts.CompanionDeviceLockCommand> Create_CompanionDeviceLockCommand(global::System.Text.Json.JsonSerializerOptions options)
        {
            // The TryGet call fills jsonTypeInfo when a runtime custom converter applies; the
            // built-in object contract is assembled only when it reports false.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::SolleTor.Monitor.Contracts.CompanionDeviceLockCommand>(options, out JsonTypeInfo<global::SolleTor.Monitor.Contracts.CompanionDeviceLockCommand> jsonTypeInfo))
            {
                // The description links three pieces: a factory for new instances, a deferred call
                // to the PropInit method that builds property metadata only when first needed, and
                // the handler that writes instances directly.
                var objectInfo = new JsonObjectInfoValues<global::SolleTor.Monitor.Contracts.CompanionDeviceLockCommand>
                {
                    // Reading creates an empty instance with the parameterless constructor and
                    // then fills it through the property setters, so the type must keep a public
                    // parameterless constructor for reads to work.
                    ObjectCreator = () => new global::SolleTor.Monitor.Contracts.CompanionDeviceLockCommand(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => CompanionDeviceLockCommandPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    SerializeHandler = CompanionDeviceLockCommandSerializeHandler
                };

                // Turns the description into a JsonTypeInfo bound to these options; the property
                // metadata is still produced lazily through the initializer.
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::SolleTor.Monitor.Contracts.CompanionDeviceLockCommand>(options, objectInfo);
                // Null leaves number handling to whatever the options specify instead of
                // overriding it for this type.
                jsonTypeInfo.NumberHandling = null;
            }

            // Records this context as the resolver that produced the info, on both the converter
            // path and the object path.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Returns metadata for eight properties in the same order the serialize handler writes
        /// them. When JSON is read, these JSON names and setters map each incoming key onto the new
        /// object.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] CompanionDeviceLockCommandPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            // The array length must equal the number of entries filled below, since any slot left
            // unfilled would stay null.
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[8];

            // Each entry pairs the C# property name with its JSON key, here CommandId with
            // command_id. Its static getter and setter lambdas give direct access to the property.
            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                // No converter, ignore condition or number handling is set here, so the options'
                // settings apply to this property.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SolleTor.Monitor.Contracts.CompanionDeviceLockCommand),
                Converter = null,
                Getter = static obj => ((global::SolleTor.Monitor.Contracts.CompanionDeviceLockCommand)obj).CommandId,
                Setter = static (obj, value) => ((global::SolleTor.Monitor.Contracts.CompanionDeviceLockCommand)obj).CommandId = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "CommandId",
                JsonPropertyName = "command_id"
            };

            // CreatePropertyInfo binds the description to the options; the index fixes the
            // property's slot in the returned array.
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info0);

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SolleTor.Monitor.Contracts.CompanionDeviceLockCommand),
                Converter = null,
                Getter = static obj => ((global::SolleTor.Monitor.Contracts.CompanionDeviceLockCommand)obj).TrackingKey,
                Setter = static (obj, value) => ((global::SolleTor.Monitor.Contracts.CompanionDeviceLockCommand)obj).TrackingKey = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "TrackingKey",
                JsonPropertyName = "tracking_key"
            };

            // TrackingKey takes slot 1 under the key tracking_key, the same key the control result
            // writer uses.
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info1);

            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SolleTor.Monitor.Contracts.CompanionDeviceLockCommand),
                Converter = null,
                Getter = static obj => ((global::SolleTor.Monitor.Contracts.CompanionDeviceLockCommand)obj).DisplayName,
                Setter = static (obj, value) => ((global::SolleTor.Monitor.Contracts.CompanionDeviceLockCommand)obj).DisplayName = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "DisplayName",
                JsonPropertyName = "display_name"
            };

            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info2);

            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SolleTor.Monitor.Contracts.CompanionDeviceLockCommand),
                Converter = null,
                Getter = static obj => ((global::SolleTor.Monitor.Contracts.CompanionDeviceLockCommand)obj).Message,
                Setter = static (obj, value) => ((global::SolleTor.Monitor.Contracts.CompanionDeviceLockCommand)obj).Message = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Message",
                JsonPropertyName = "message"
            };

            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info3);

            // RemainingSeconds is an int and maps to a JSON integer. No range is enforced here, so
            // a negative value passes through unchanged in both directions.
            var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SolleTor.Monitor.Contracts.CompanionDeviceLockCommand),
                Converter = null,
                Getter = static obj => ((global::SolleTor.Monitor.Contracts.CompanionDeviceLockCommand)obj).RemainingSeconds,
                Setter = static (obj, value) => ((global::SolleTor.Monitor.Contracts.CompanionDeviceLockCommand)obj).RemainingSeconds = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "RemainingSeconds",
                JsonPropertyName = "remaining_seconds"
            };

            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(options, info4);

            // LockAtUtc is a DateTimeOffset, so the offset travels with the value; this mapping
            // does not force it to zero despite the property name.
            var info5 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.DateTimeOffset>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SolleTor.Monitor.Contracts.CompanionDeviceLockCommand),
                Converter = null,
                Getter = static obj => ((global::SolleTor.Monitor.Contracts.CompanionDeviceLockCommand)obj).LockAtUtc,
                Setter = static (obj, value) => ((global::SolleTor.Monitor.Contracts.CompanionDeviceLockCommand)obj).LockAtUtc = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "LockAtUtc",
                JsonPropertyName = "lock_at_utc"
            };

            properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.DateTimeOffset>(options, info5);

            // ShouldLockNow is mapped on its own; nothing here reconciles a true flag with a
            // positive RemainingSeconds or a future LockAtUtc.
            var info6 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SolleTor.Monitor.Contracts.CompanionDeviceLockCommand),
                Converter = null,
                Getter = static obj => ((global::SolleTor.Monitor.Contracts.CompanionDeviceLockCommand)obj).ShouldLockNow,
                Setter = static (obj, value) => ((global::SolleTor.Monitor.Contracts.CompanionDeviceLockCommand)obj).ShouldLockNow = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ShouldLockNow",
                JsonPropertyName = "should_lock_now"
            };

            properties[6] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, info6);

            var info7 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SolleTor.Monitor.Contracts.CompanionDeviceLockCommand),
                Converter = null,
                Getter = static obj => ((global::SolleTor.Monitor.Contracts.CompanionDeviceLockCommand)obj).UnlockCount,
                Setter = static (obj, value) => ((global::SolleTor.Monitor.Contracts.CompanionDeviceLockCommand)obj).UnlockCount = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "UnlockCount",
                JsonPropertyName = "unlock_count"
            };

            // UnlockCount fills index 7, the last of the eight slots.
            properties[7] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(options, info7);

            return properties;
        }

        /// <summary>
        /// Writes CompanionDeviceLockCommand with keys in the same order as the PropInit array,
        /// from command_id through unlock_count.
        /// </summary>
        private void CompanionDeviceLockCommandSerializeHandler(Utf8JsonWriter writer, global::SolleTor.Monitor.Contracts.CompanionDeviceLockCommand value)
        {
            // A null command becomes the JSON literal null and no object is started.
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteString(PropName_command_id, value.CommandId);
            writer.WriteString(PropName_tracking_key, value.TrackingKey);
            writer.WriteString(PropName_display_name, value.DisplayName);
            writer.WriteString(PropName_message, value.Message);
            // For example, RemainingSeconds of 90 writes "remaining_seconds":90 as a bare integer.
            writer.WriteNumber(PropName_remaining_seconds, value.RemainingSeconds);
            // Utf8JsonWriter writes a DateTimeOffset as ISO 8601 text that includes the offset, so
            // the offset survives a round trip through the property setter.
            writer.WriteString(PropName_lock_at_utc, value.LockAtUtc);
            writer.WriteBoolean(PropName_should_lock_now, value.ShouldLockNow);
            writer.WriteNumber(PropName_unlock_count, value.UnlockCount);
            // Closes the command object; it must follow every key written above.
            writer.WriteEndObject();
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SolleTor.Monitor.Contracts.CompanionGuidanceMessage> CompanionGuidanceMessage
        {
            // Same lazy, cached lookup as the device lock command property, here for
            // CompanionGuidanceMessage.
            get => _CompanionGuidanceMessage ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SolleTor.Monitor.Contracts.CompanionGuidanceMessage>)Options.GetTypeInfo(typeof(global::SolleTor.Monitor.Contracts.CompanionGuidanceMessage));
        }

        /// <summary>
        /// Same construction as for the device lock command: a runtime converter wins; otherwise an
        /// object contract is built from a parameterless constructor, deferred property metadata
        /// and a direct writer.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SolleTor.Monitor.Contracts.CompanionGuidanceMessage> Create_CompanionGuidanceMessage(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::SolleTor.Monitor.Contracts.CompanionGuidanceMessage>(options, out JsonTypeInfo<global::SolleTor.Monitor.Contracts.CompanionGuidanceMessage> jsonTypeInfo))
            {
                var objectInfo = new JsonObjectInfoValues<global::SolleTor.Monitor.Contracts.CompanionGuidanceMessage>
                {
                    // Reading starts from an empty CompanionGuidanceMessage and sets each property
                    // from its matching key.
                    ObjectCreator = () => new global::SolleTor.Monitor.Contracts.CompanionGuidanceMessage(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => CompanionGuidanceMessagePropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    SerializeHandler = CompanionGuidanceMessageSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::SolleTor.Monitor.Contracts.CompanionGuidanceMessage>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] CompanionGuidanceMessagePropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            // Eight entries follow: five strings, a list of strings, a bool and a timestamp, in
            // the order the handler writes them.
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[8];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SolleTor.Monitor.Contracts.CompanionGuidanceMessage),
                Converter = null,
                Getter = static obj => ((global::SolleTor.Monitor.Contracts.CompanionGuidanceMessage)obj).MessageId,
                Setter = static (obj, value) => ((global::SolleTor.Monitor.Contracts.CompanionGuidanceMessage)obj).MessageId = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "MessageId",
                JsonPropertyName = "message_id"
            };

            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info0);

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                // UserSid maps to user_sid and is passed through as an ordinary string, with no
                // format check here.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SolleTor.Monitor.Contracts.CompanionGuidanceMessage),
                Converter = null,
                Getter = static obj => ((global::SolleTor.Monitor.Contracts.CompanionGuidanceMessage)obj).UserSid,
                Setter = static (obj, value) => ((global::SolleTor.Monitor.Contracts.CompanionGuidanceMessage)obj).UserSid = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "UserSid",
                JsonPropertyName = "user_sid"
            };

            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info1);

            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SolleTor.Monitor.Contracts.CompanionGuidanceMessage),
                Converter = null,
                Getter = static obj => ((global::SolleTor.Monitor.Contracts.CompanionGuidanceMessage)obj).Category,
                Setter = static (obj, value) => ((global::SolleTor.Monitor.Contracts.CompanionGuidanceMessage)obj).Category = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Category",
                JsonPropertyName = "category"
            };

            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info2);

            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SolleTor.Monitor.Contracts.CompanionGuidanceMessage),
                Converter = null,
                Getter = static obj => ((global::SolleTor.Monitor.Contracts.CompanionGuidanceMessage)obj).Title,
                Setter = static (obj, value) => ((global::SolleTor.Monitor.Contracts.CompanionGuidanceMessage)obj).Title = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Title",
                JsonPropertyName = "title"
            };

            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info3);

            var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SolleTor.Monitor.Contracts.CompanionGuidanceMessage),
                Converter = null,
                Getter = static obj => ((global::SolleTor.Monitor.Contracts.CompanionGuidanceMessage)obj).Body,
                Setter = static (obj, value) => ((global::SolleTor.Monitor.Contracts.CompanionGuidanceMessage)obj).Body = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Body",
                JsonPropertyName = "body"
            };

            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info4);

            // SuggestedActions is a List<string>; on reading, the list built from the JSON array
            // is assigned through the setter, replacing whatever list the new instance held.
            var info5 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.List<string>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SolleTor.Monitor.Contracts.CompanionGuidanceMessage),
                Converter = null,
                Getter = static obj => ((global::SolleTor.Monitor.Contracts.CompanionGuidanceMessage)obj).SuggestedActions,
                Setter = static (obj, value) => ((global::SolleTor.Monitor.Contracts.CompanionGuidanceMessage)obj).SuggestedActions = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "SuggestedActions",
                JsonPropertyName = "suggested_actions"
            };

            // The metadata for List<string> itself is resolved through the options, not described
            // in this method.
            properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.List<string>>(options, info5);

            var info6 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SolleTor.Monitor.Contracts.CompanionGuidanceMessage),
                Converter = null,
                Getter = static obj => ((global::SolleTor.Monitor.Contracts.CompanionGuidanceMessage)obj).Urgent,
                Setter = static (obj, value) => ((global::SolleTor.Monitor.Contracts.CompanionGuidanceMessage)obj).Urgent = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Urgent",
                JsonPropertyName = "urgent"
            };

            // Urgent is a plain JSON boolean and has no link to Category or any other field here.
            properties[6] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, info6);

            var info7 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.DateTimeOffset>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SolleTor.Monitor.Contracts.CompanionGuidanceMessage),
                Converter = null,
                Getter = static obj => ((global::SolleTor.Monitor.Contracts.CompanionGuidanceMessage)obj).CreatedAtUtc,
                Setter = static (obj, value) => ((global::SolleTor.Monitor.Contracts.CompanionGuidanceMessage)obj).CreatedAtUtc = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "CreatedAtUtc",
                JsonPropertyName = "created_at_utc"
            };

            // CreatedAtUtc fills the last slot, index 7, and is handled like LockAtUtc above, with
            // its offset kept.
            properties[7] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.DateTimeOffset>(options, info7);

            return properties;
        }

        /// <summary>
        /// Writes CompanionGuidanceMessage keys in PropInit order. Unlike the scalar fields, the
        /// list is handed to a separate handler rather than written inline.
        /// </summary>
        private void CompanionGuidanceMessageSerializeHandler(Utf8JsonWriter writer, global::SolleTor.Monitor.Contracts.CompanionGuidanceMessage value)
        {
            // A null message becomes the JSON literal null, and no object is started.
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteString(PropName_message_id, value.MessageId);
            writer.WriteString(PropName_user_sid, value.UserSid);
            writer.WriteString(PropName_category, value.Category);
            writer.WriteString(PropName_title, value.Title);
            writer.WriteString(PropName_body, value.Body);
            // The key is written by itself first because the list handler emits only a value.
            // Without this line the array would appear inside the object with no key, which
            // Utf8JsonWriter rejects when validation is on.
            writer.WritePropertyName(PropName_suggested_actions);
            // The list handler writes the SuggestedActions array at the current position, before
            // the remaining scalar keys.
            ListStringSerializeHandler(writer, value.SuggestedActions);
            writer.WriteBoolean(PropName_urgent, value.Urgent);
            // CreatedAtUtc is written last as ISO 8601 text with its offset, before the object is
            // closed.
            writer.WriteString(PropName_created_at_utc, value.CreatedAtUtc);
            writer.WriteEndObject();
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SolleTor.Monitor.Contracts.CompanionGuidanceResponse> CompanionGuidanceResponse
        {
            // Same lazy, cached lookup through Options as the other contract properties, here for
            // CompanionGuidanceResponse.
            get => _CompanionGuidanceResponse ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SolleTor.Monitor.Contracts.CompanionGuidanceResponse>)Options.GetTypeInfo(typeof(global::SolleTor.Monitor.Contracts.CompanionGuidanceResponse));
        }
    }
}
