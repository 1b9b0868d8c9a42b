/*
 * Describes the twelve properties of CompanionWatchedApp and writes that type to JSON, and builds
 * the type metadata for CompanionWebGuardLiveness. CompanionWatchedAppPropInit gives each property
 * a getter, a setter, its C# name and its snake_case JSON name, and the serializer uses these when
 * it reads or walks the object. CompanionWatchedAppSerializeHandler writes the same properties
 * straight to a Utf8JsonWriter without that metadata. The two must name the same properties under
 * the same JSON names, or JSON written by one path will not read back through the other.
 * Create_CompanionWebGuardLiveness uses a converter registered on the options when there is one,
 * and otherwise builds object metadata.
 */
#pragma warning disable

namespace SolleTor.Monitor.NamedPipes
{
    using System;
    using System.Collections.Generic;
    using System.Text.Json;
    using System.Text.Json.Serialization;
    using System.Text.Json.Serialization.Converters;
    using System.Text.Json.Serialization.Metadata;

    internal partial class CompanionPipeJsonSerializerContext : JsonSerializerContext, IJsonTypeInfoResolver
    {
        /// <summary>
        /// Returns one JsonPropertyInfo per CompanionWatchedApp property, each built from a
        /// JsonPropertyInfoValues record by JsonMetadataServices.CreatePropertyInfo against the
        /// given options. The slot order sets the order in which the serializer handles the
        /// properties on the metadata path. The handler below writes them in the same order, from
        /// tracking_key through schedule_allowed_after_change.
        /// </summary>
        private static JsonPropertyInfo[] CompanionWatchedAppPropInit(JsonSerializerOptions options)
        {
            // The length of 12 must equal the number of slots filled below. A thirteenth
            // assignment would throw IndexOutOfRangeException, and an unfilled slot would leave a
            // null entry in the returned array.
            JsonPropertyInfo[] properties = new JsonPropertyInfo[12];

            // The getter and setter take an object and cast it to CompanionWatchedApp, so they
            // throw InvalidCastException if handed any other type. AttributeProviderFactory finds
            // the public or non-public instance property named TrackingKey of type string by
            // reflection, and runs only when attributes are asked for. Converter and
            // NumberHandling are null, so the converter and number rules come from the options.
            JsonPropertyInfoValues<string> info0 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SolleTor.Monitor.Contracts.CompanionWatchedApp),
                Converter = null,
                Getter = static obj => ((global::SolleTor.Monitor.Contracts.CompanionWatchedApp)obj).TrackingKey,
                Setter = static (obj, value) => ((global::SolleTor.Monitor.Contracts.CompanionWatchedApp)obj).TrackingKey = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "TrackingKey",
                JsonPropertyName = "tracking_key",
                AttributeProviderFactory = static () => typeof(global::SolleTor.Monitor.Contracts.CompanionWatchedApp).GetProperty("TrackingKey", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };

            properties[0] = JsonMetadataServices.CreatePropertyInfo<string>(options, info0);
            // The two flags mark the string as non-nullable. They take effect only when the
            // options ask to respect nullable annotations: a null TrackingKey while writing, or a
            // JSON null while reading, then raises a JsonException instead of passing through.
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;

            // Maps DisplayName to "display_name" in the same way as TrackingKey, including the
            // non-nullable marking that follows.
            JsonPropertyInfoValues<string> info1 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SolleTor.Monitor.Contracts.CompanionWatchedApp),
                Converter = null,
                Getter = static obj => ((global::SolleTor.Monitor.Contracts.CompanionWatchedApp)obj).DisplayName,
                Setter = static (obj, value) => ((global::SolleTor.Monitor.Contracts.CompanionWatchedApp)obj).DisplayName = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "DisplayName",
                JsonPropertyName = "display_name",
                AttributeProviderFactory = static () => typeof(global::SolleTor.Monitor.Contracts.CompanionWatchedApp).GetProperty("DisplayName", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };

            properties[1] = JsonMetadataServices.CreatePropertyInfo<string>(options, info1);
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;

            // State is a plain string here. Any text in "state" is accepted as it is, with no
            // check against a fixed set of values.
            JsonPropertyInfoValues<string> info2 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SolleTor.Monitor.Contracts.CompanionWatchedApp),
                Converter = null,
                Getter = static obj => ((global::SolleTor.Monitor.Contracts.CompanionWatchedApp)obj).State,
                Setter = static (obj, value) => ((global::SolleTor.Monitor.Contracts.CompanionWatchedApp)obj).State = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "State",
                JsonPropertyName = "state",
                AttributeProviderFactory = static () => typeof(global::SolleTor.Monitor.Contracts.CompanionWatchedApp).GetProperty("State", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };

            properties[2] = JsonMetadataServices.CreatePropertyInfo<string>(options, info2);
            properties[2].IsGetNullable = false;
            properties[2].IsSetNullable = false;

            // ReasonCode is also a free string, read and written under "reason_code".
            JsonPropertyInfoValues<string> info3 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SolleTor.Monitor.Contracts.CompanionWatchedApp),
                Converter = null,
                Getter = static obj => ((global::SolleTor.Monitor.Contracts.CompanionWatchedApp)obj).ReasonCode,
                Setter = static (obj, value) => ((global::SolleTor.Monitor.Contracts.CompanionWatchedApp)obj).ReasonCode = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ReasonCode",
                JsonPropertyName = "reason_code",
                AttributeProviderFactory = static () => typeof(global::SolleTor.Monitor.Contracts.CompanionWatchedApp).GetProperty("ReasonCode", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };

            properties[3] = JsonMetadataServices.CreatePropertyInfo<string>(options, info3);
            properties[3].IsGetNullable = false;
            properties[3].IsSetNullable = false;

            // StatusMessage goes to "status_message" and is marked non-nullable just below, like
            // the other four strings.
            JsonPropertyInfoValues<string> info4 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SolleTor.Monitor.Contracts.CompanionWatchedApp),
                Converter = null,
                Getter = static obj => ((global::SolleTor.Monitor.Contracts.CompanionWatchedApp)obj).StatusMessage,
                Setter = static (obj, value) => ((global::SolleTor.Monitor.Contracts.CompanionWatchedApp)obj).StatusMessage = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "StatusMessage",
                JsonPropertyName = "status_message",
                AttributeProviderFactory = static () => typeof(global::SolleTor.Monitor.Contracts.CompanionWatchedApp).GetProperty("StatusMessage", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };

            properties[4] = JsonMetadataServices.CreatePropertyInfo<string>(options, info4);
            properties[4].IsGetNullable = false;
            properties[4].IsSetNullable = false;

            // DailyLimitSeconds is an int, so it needs no nullability flags. Because
            // NumberHandling is null, the options decide whether a quoted number such as "3600" is
            // accepted. By default only a bare JSON number is.
            JsonPropertyInfoValues<int> info5 = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SolleTor.Monitor.Contracts.CompanionWatchedApp),
                Converter = null,
                Getter = static obj => ((global::SolleTor.Monitor.Contracts.CompanionWatchedApp)obj).DailyLimitSeconds,
                Setter = static (obj, value) => ((global::SolleTor.Monitor.Contracts.CompanionWatchedApp)obj).DailyLimitSeconds = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "DailyLimitSeconds",
                JsonPropertyName = "daily_limit_seconds",
                AttributeProviderFactory = static () => typeof(global::SolleTor.Monitor.Contracts.CompanionWatchedApp).GetProperty("DailyLimitSeconds", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null),
            };

            properties[5] = JsonMetadataServices.CreatePropertyInfo<int>(options, info5);

            // RemainingSeconds is int?, so a JSON null reads back as null, and a missing
            // "remaining_seconds" leaves whatever value the new object holds.
            JsonPropertyInfoValues<int?> info6 = new JsonPropertyInfoValues<int?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SolleTor.Monitor.Contracts.CompanionWatchedApp),
                Converter = null,
                Getter = static obj => ((global::SolleTor.Monitor.Contracts.CompanionWatchedApp)obj).RemainingSeconds,
                Setter = static (obj, value) => ((global::SolleTor.Monitor.Contracts.CompanionWatchedApp)obj).RemainingSeconds = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "RemainingSeconds",
                JsonPropertyName = "remaining_seconds",
                AttributeProviderFactory = static () => typeof(global::SolleTor.Monitor.Contracts.CompanionWatchedApp).GetProperty("RemainingSeconds", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(int?), global::System.Array.Empty<global::System.Type>(), null),
            };

            // No nullability flags are set, because a nullable value type already allows null on
            // both get and set.
            properties[6] = JsonMetadataServices.CreatePropertyInfo<int?>(options, info6);

            // ActiveProcessCount is stored separately from ActiveProcessIds. Nothing here makes
            // the count equal the list length, so a payload may carry a count of 3 alongside two
            // ids.
            JsonPropertyInfoValues<int> info7 = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SolleTor.Monitor.Contracts.CompanionWatchedApp),
                Converter = null,
                Getter = static obj => ((global::SolleTor.Monitor.Contracts.CompanionWatchedApp)obj).ActiveProcessCount,
                Setter = static (obj, value) => ((global::SolleTor.Monitor.Contracts.CompanionWatchedApp)obj).ActiveProcessCount = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ActiveProcessCount",
                JsonPropertyName = "active_process_count",
                AttributeProviderFactory = static () => typeof(global::SolleTor.Monitor.Contracts.CompanionWatchedApp).GetProperty("ActiveProcessCount", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null),
            };

            properties[7] = JsonMetadataServices.CreatePropertyInfo<int>(options, info7);

            // ActiveProcessIds is a List<int>. The serializer reads a JSON array of numbers into
            // it through the List<int> metadata taken from the options.
            JsonPropertyInfoValues<List<int>> info8 = new JsonPropertyInfoValues<List<int>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SolleTor.Monitor.Contracts.CompanionWatchedApp),
                Converter = null,
                Getter = static obj => ((global::SolleTor.Monitor.Contracts.CompanionWatchedApp)obj).ActiveProcessIds,
                Setter = static (obj, value) => ((global::SolleTor.Monitor.Contracts.CompanionWatchedApp)obj).ActiveProcessIds = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ActiveProcessIds",
                JsonPropertyName = "active_process_ids",
                AttributeProviderFactory = static () => typeof(global::SolleTor.Monitor.Contracts.CompanionWatchedApp).GetProperty("ActiveProcessIds", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Collections.Generic.List<int>), global::System.Array.Empty<global::System.Type>(), null),
            };

            properties[8] = JsonMetadataServices.CreatePropertyInfo<List<int>>(options, info8);
            // The list is marked non-nullable, like the strings. When nullable annotations are
            // respected, "active_process_ids": null is rejected on read, and a null list is
            // rejected on write.
            properties[8].IsGetNullable = false;
            properties[8].IsSetNullable = false;

            // TemporaryUnlockUntil is DateTimeOffset?. The default converter reads and writes an
            // ISO 8601 text with its offset, and a JSON null stands for no unlock time.
            JsonPropertyInfoValues<DateTimeOffset?> info9 = new JsonPropertyInfoValues<DateTimeOffset?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SolleTor.Monitor.Contracts.CompanionWatchedApp),
                Converter = null,
                Getter = static obj => ((global::SolleTor.Monitor.Contracts.CompanionWatchedApp)obj).TemporaryUnlockUntil,
                Setter = static (obj, value) => ((global::SolleTor.Monitor.Contracts.CompanionWatchedApp)obj).TemporaryUnlockUntil = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "TemporaryUnlockUntil",
                JsonPropertyName = "temporary_unlock_until",
                AttributeProviderFactory = static () => typeof(global::SolleTor.Monitor.Contracts.CompanionWatchedApp).GetProperty("TemporaryUnlockUntil", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.DateTimeOffset?), global::System.Array.Empty<global::System.Type>(), null),
            };

            properties[9] = JsonMetadataServices.CreatePropertyInfo<DateTimeOffset?>(options, info9);

            // ScheduleNextChangeUtc uses the same DateTimeOffset? handling. The converter keeps
            // whatever offset the value carries and does not move it to UTC.
            JsonPropertyInfoValues<DateTimeOffset?> info10 = new JsonPropertyInfoValues<DateTimeOffset?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SolleTor.Monitor.Contracts.CompanionWatchedApp),
                Converter = null,
                Getter = static obj => ((global::SolleTor.Monitor.Contracts.CompanionWatchedApp)obj).ScheduleNextChangeUtc,
                Setter = static (obj, value) => ((global::SolleTor.Monitor.Contracts.CompanionWatchedApp)obj).ScheduleNextChangeUtc = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ScheduleNextChangeUtc",
                JsonPropertyName = "schedule_next_change_utc",
                AttributeProviderFactory = static () => typeof(global::SolleTor.Monitor.Contracts.CompanionWatchedApp).GetProperty("ScheduleNextChangeUtc", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.DateTimeOffset?), global::System.Array.Empty<global::System.Type>(), null),
            };

            properties[10] = JsonMetadataServices.CreatePropertyInfo<DateTimeOffset?>(options, info10);

            // ScheduleAllowedAfterChange is bool?, so JSON true, false and null are all valid and
            // map to the three states of the property.
            JsonPropertyInfoValues<bool?> info11 = new JsonPropertyInfoValues<bool?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SolleTor.Monitor.Contracts.CompanionWatchedApp),
                Converter = null,
                Getter = static obj => ((global::SolleTor.Monitor.Contracts.CompanionWatchedApp)obj).ScheduleAllowedAfterChange,
                Setter = static (obj, value) => ((global::SolleTor.Monitor.Contracts.CompanionWatchedApp)obj).ScheduleAllowedAfterChange = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ScheduleAllowedAfterChange",
                JsonPropertyName = "schedule_allowed_after_change",
                AttributeProviderFactory = static () => typeof(global::SolleTor.Monitor.Contracts.CompanionWatchedApp).GetProperty("ScheduleAllowedAfterChange", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(bool?), global::System.Array.Empty<global::System.Type>(), null),
            };

            properties[11] = JsonMetadataServices.CreatePropertyInfo<bool?>(options, info11);

            // The array goes back to the caller fully filled, since every slot from 0 to 11 was
            // assigned above.
            return properties;
        }

        /// <summary>
        /// Writes a CompanionWatchedApp as one JSON object, property by property, without going
        /// through the property metadata. Each line pairs a PropName_ value with a property, in the
        /// same order and under the same names as the metadata above. Adding or renaming a property
        /// means changing both places.
        /// </summary>
        private void CompanionWatchedAppSerializeHandler(Utf8JsonWriter writer, global::SolleTor.Monitor.Contracts.CompanionWatchedApp? value)
        {
            // A null object becomes the JSON literal null, with no surrounding braces.
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            // Every write below sits inside this object, and WriteEndObject must close it, or the
            // writer is left with an unbalanced object.
            writer.WriteStartObject();

            // The string overload writes a JSON null when the value is null. This path does not
            // check the non-nullable marking set in the metadata.
            writer.WriteString(PropName_tracking_key, value.TrackingKey);
            writer.WriteString(PropName_display_name, value.DisplayName);
            writer.WriteString(PropName_state, value.State);
            writer.WriteString(PropName_reason_code, value.ReasonCode);
            writer.WriteString(PropName_status_message, value.StatusMessage);
            // A plain int is written directly as a JSON number.
            writer.WriteNumber(PropName_daily_limit_seconds, value.DailyLimitSeconds);
            // For a nullable value, the property name is written first, because
            // JsonSerializer.Serialize writes only a value. The NullableInt32 metadata then writes
            // either the number or null. For example, RemainingSeconds = 120 gives
            // "remaining_seconds":120, and no value gives "remaining_seconds":null.
            writer.WritePropertyName(PropName_remaining_seconds);
            JsonSerializer.Serialize(writer, value.RemainingSeconds, NullableInt32);
            writer.WriteNumber(PropName_active_process_count, value.ActiveProcessCount);
            writer.WritePropertyName(PropName_active_process_ids);
            // The list is handed to the List<int> handler, which writes the value after the name
            // already written.
            ListInt32SerializeHandler(writer, value.ActiveProcessIds);
            writer.WritePropertyName(PropName_temporary_unlock_until);
            // Both DateTimeOffset? properties go through the NullableDateTimeOffset metadata, so
            // each comes out as a date string or null.
            JsonSerializer.Serialize(writer, value.TemporaryUnlockUntil, NullableDateTimeOffset);
            writer.WritePropertyName(PropName_schedule_next_change_utc);
            JsonSerializer.Serialize(writer, value.ScheduleNextChangeUtc, NullableDateTimeOffset);
            writer.WritePropertyName(PropName_schedule_allowed_after_change);
            // The three-state bool is written through the NullableBoolean metadata as true, false
            // or null.
            JsonSerializer.Serialize(writer, value.ScheduleAllowedAfterChange, NullableBoolean);

            writer.WriteEndObject();
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public JsonTypeInfo<global::SolleTor.Monitor.Contracts.CompanionWebGuardLiveness> CompanionWebGuardLiveness => _CompanionWebGuardLiveness ??= (JsonTypeInfo<global::SolleTor.Monitor.Contracts.CompanionWebGuardLiveness>)Options.GetTypeInfo(typeof(global::SolleTor.Monitor.Contracts.CompanionWebGuardLiveness));

        /// <summary>
        /// Builds the metadata for CompanionWebGuardLiveness against the given options. If the
        /// options already hold a converter for that type, that converter's metadata is used.
        /// Otherwise object metadata is built, using a parameterless constructor, lazily created
        /// property metadata and a direct serialize handler.
        /// </summary>
        private JsonTypeInfo<global::SolleTor.Monitor.Contracts.CompanionWebGuardLiveness> Create_CompanionWebGuardLiveness(JsonSerializerOptions options)
        {
            // When a runtime converter matches, TryGetTypeInfoForRuntimeCustomConverter fills
            // jsonTypeInfo and returns true. The object metadata is then skipped entirely, and the
            // converter alone decides the JSON shape.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::SolleTor.Monitor.Contracts.CompanionWebGuardLiveness>(options, out JsonTypeInfo<global::SolleTor.Monitor.Contracts.CompanionWebGuardLiveness> jsonTypeInfo))
            {
                JsonObjectInfoValues<global::SolleTor.Monitor.Contracts.CompanionWebGuardLiveness> objectInfo = new JsonObjectInfoValues<global::SolleTor.Monitor.Contracts.CompanionWebGuardLiveness>
                {
                    // Reading creates the object through its parameterless constructor and then
                    // sets properties one by one, since no parameterized constructor creator is
                    // given.
                    ObjectCreator = static () => new global::SolleTor.Monitor.Contracts.CompanionWebGuardLiveness(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => CompanionWebGuardLivenessPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::SolleTor.Monitor.Contracts.CompanionWebGuardLiveness).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, global::System.Array.Empty<global::System.Type>(), null),
                    SerializeHandler = CompanionWebGuardLivenessSerializeHandler
                };

                // JsonMetadataServices.CreateObjectInfo combines the creator, the property
                // initializer and the serialize handler into one JsonTypeInfo tied to these
                // options.
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::SolleTor.Monitor.Contracts.CompanionWebGuardLiveness>(options, objectInfo);
                // A null NumberHandling means the number rules of the options apply to this type
                // as well.
                jsonTypeInfo.NumberHandling = null;
            }

            // Set on both branches, so the metadata records this context as the resolver that
            // produced it, whether it came from a runtime converter or from the object
            // description.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
