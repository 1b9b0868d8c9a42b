/*
 * Supplies System.Text.Json metadata for three contract types sent over the companion pipe:
 * CompanionUnknownAppCandidate, CompanionWatchedApp and CompanionWebGuardLiveness. The PropInit
 * methods build property descriptors that map each C# property to a snake_case JSON name, with
 * typed getter and setter delegates. The SerializeHandler methods write an instance straight to a
 * Utf8JsonWriter, using the same names in the same order as the descriptors. The public
 * JsonTypeInfo properties resolve lazily through Options.GetTypeInfo and cache the result. The
 * Create_ methods build object metadata unless the runtime-converter check already produced a type
 * info, and in both cases tag the result with this context as its originating resolver.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using SolleTor.Monitor.Contracts;
using CompanionWatchedApp = SolleTor.Monitor.Contracts.CompanionWatchedApp;
using CompanionWebGuardLiveness = SolleTor.Monitor.Contracts.CompanionWebGuardLiveness;

namespace SolleTor.Monitor.NamedPipes
{
    internal partial class CompanionPipeJsonSerializerContext : JsonSerializerContext, IJsonTypeInfoResolver
    {
        /// <summary>
        /// Returns the five property descriptors for CompanionUnknownAppCandidate. The library uses
        /// them when it needs property-level metadata, for example during deserialization. The
        /// array index order is the property order the library sees.
        /// </summary>
        private static JsonPropertyInfo[] CompanionUnknownAppCandidatePropInit(JsonSerializerOptions options)
        {
            // The array length must equal the number of slots filled below. Adding a property
            // without raising the length would throw IndexOutOfRangeException at the new slot.
            JsonPropertyInfo[] array = new JsonPropertyInfo[5];
            // PropertyName is the C# member and JsonPropertyName is the wire name, so a JSON key
            // "app_name" binds to AppName. Converter, IgnoreCondition and NumberHandling are null,
            // so the defaults from the passed options apply to this property.
            JsonPropertyInfoValues<string> info = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(CompanionUnknownAppCandidate),
                Converter = null,
                Getter = (object obj) => ((CompanionUnknownAppCandidate)obj).AppName,
                Setter = delegate(object obj, string value)
                {
                    ((CompanionUnknownAppCandidate)obj).AppName = value;
                },
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "AppName",
                JsonPropertyName = "app_name"
            };
            // CreatePropertyInfo binds the descriptor to these options, so which string converter
            // is used depends on the options passed into this method.
            array[0] = JsonMetadataServices.CreatePropertyInfo(options, info);
            JsonPropertyInfoValues<string> info2 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(CompanionUnknownAppCandidate),
                Converter = null,
                Getter = (object obj) => ((CompanionUnknownAppCandidate)obj).ExecutablePath,
                Setter = delegate(object obj, string value)
                {
                    ((CompanionUnknownAppCandidate)obj).ExecutablePath = value;
                },
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ExecutablePath",
                JsonPropertyName = "executable_path"
            };
            array[1] = JsonMetadataServices.CreatePropertyInfo(options, info2);
            // The type is non-nullable DateTimeOffset. A JSON null for first_seen_at_utc therefore
            // cannot be stored, and the library reports it as a JSON error rather than leaving a
            // default.
            JsonPropertyInfoValues<DateTimeOffset> info3 = new JsonPropertyInfoValues<DateTimeOffset>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(CompanionUnknownAppCandidate),
                Converter = null,
                Getter = (object obj) => ((CompanionUnknownAppCandidate)obj).FirstSeenAtUtc,
                Setter = delegate(object obj, DateTimeOffset value)
                {
                    ((CompanionUnknownAppCandidate)obj).FirstSeenAtUtc = value;
                },
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "FirstSeenAtUtc",
                JsonPropertyName = "first_seen_at_utc"
            };
            array[2] = JsonMetadataServices.CreatePropertyInfo(options, info3);
            JsonPropertyInfoValues<DateTimeOffset> info4 = new JsonPropertyInfoValues<DateTimeOffset>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(CompanionUnknownAppCandidate),
                Converter = null,
                Getter = (object obj) => ((CompanionUnknownAppCandidate)obj).LastSeenAtUtc,
                Setter = delegate(object obj, DateTimeOffset value)
                {
                    ((CompanionUnknownAppCandidate)obj).LastSeenAtUtc = value;
                },
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "LastSeenAtUtc",
                JsonPropertyName = "last_seen_at_utc"
            };
            array[3] = JsonMetadataServices.CreatePropertyInfo(options, info4);
            // SeenCount is read as a plain int. With NumberHandling left null, whether a quoted
            // number such as "3" is accepted depends only on the options.
            JsonPropertyInfoValues<int> info5 = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(CompanionUnknownAppCandidate),
                Converter = null,
                Getter = (object obj) => ((CompanionUnknownAppCandidate)obj).SeenCount,
                Setter = delegate(object obj, int value)
                {
                    ((CompanionUnknownAppCandidate)obj).SeenCount = value;
                },
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "SeenCount",
                JsonPropertyName = "seen_count"
            };
            // Slot 4 is the last of the five, matching the length of 5 set above.
            array[4] = JsonMetadataServices.CreatePropertyInfo(options, info5);
            return array;
        }

        /// <summary>
        /// Writes a CompanionUnknownAppCandidate without going through the property descriptors. A
        /// null instance becomes a bare JSON null. Otherwise it writes one object with the five
        /// keys in descriptor order, using PropName_ fields as the pre-encoded key names.
        /// </summary>
        private void CompanionUnknownAppCandidateSerializeHandler(Utf8JsonWriter writer, CompanionUnknownAppCandidate value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
            }
            else
            {
                writer.WriteStartObject();
                // Utf8JsonWriter.WriteString writes JSON null when the string value is null, so a
                // null AppName produces "app_name":null rather than omitting the key.
                writer.WriteString(PropName_app_name, value.AppName);
                writer.WriteString(PropName_executable_path, value.ExecutablePath);
                // The DateTimeOffset overload writes the value as an ISO 8601 string that includes
                // the offset, which is the same text form the default DateTimeOffset reader
                // accepts back.
                writer.WriteString(PropName_first_seen_at_utc, value.FirstSeenAtUtc);
                writer.WriteString(PropName_last_seen_at_utc, value.LastSeenAtUtc);
                // The int goes out as a raw JSON number; for example, a SeenCount of 3 is written
                // as "seen_count":3.
                writer.WriteNumber(PropName_seen_count, value.SeenCount);
                writer.WriteEndObject();
            }
        }

        /// <summary>
        /// Returns the cached type info for CompanionWatchedApp. It calls Options.GetTypeInfo only
        /// while the backing field is still null. The cast assumes the resolver returned info for
        /// exactly this type; any other type would throw InvalidCastException. Concurrent first
        /// reads can each call GetTypeInfo, and the field keeps whichever result is written last.
        /// </summary>
        public JsonTypeInfo<CompanionWatchedApp> CompanionWatchedApp
        {
            get
            {
                return _CompanionWatchedApp ?? (_CompanionWatchedApp = (JsonTypeInfo<CompanionWatchedApp>)(object)Options.GetTypeInfo(typeof(CompanionWatchedApp)));
            }
        }

        /// <summary>
        /// Builds the type info for CompanionWatchedApp against the given options. The
        /// object-metadata path supplies a parameterless creator, a lazy property initializer and
        /// the fast serialize handler below.
        /// </summary>
        private JsonTypeInfo<CompanionWatchedApp> Create_CompanionWatchedApp(JsonSerializerOptions options)
        {
            JsonTypeInfo<CompanionWatchedApp> orCreateTypeInfo;
            // When this check hands back a type info through the out parameter, that info is used
            // as it is. No creator, property list or serialize handler is attached to it here.
            if (!TryGetTypeInfoForRuntimeCustomConverter<CompanionWatchedApp>(options, out orCreateTypeInfo))
            {
                // ObjectCreator calls the parameterless constructor, so deserialization first
                // creates an empty CompanionWatchedApp and then applies setters per key. The
                // property array is built only when the library invokes
                // PropertyMetadataInitializer, not when this info is created.
                JsonObjectInfoValues<CompanionWatchedApp> info = new JsonObjectInfoValues<CompanionWatchedApp>
                {
                    ObjectCreator = () => new CompanionWatchedApp(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = (JsonSerializerContext _) => CompanionWatchedAppPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    SerializeHandler = CompanionWatchedAppSerializeHandler
                };
                orCreateTypeInfo = JsonMetadataServices.CreateObjectInfo(options, info);
                // No type-level number handling is set, so number handling for this type comes
                // from the options and the individual properties.
                orCreateTypeInfo.NumberHandling = null;
            }

            // This runs on both branches, so every returned info, including one from the
            // runtime-converter path, reports this context as its resolver.
            orCreateTypeInfo.OriginatingResolver = this;
            return orCreateTypeInfo;
        }

        /// <summary>
        /// Returns the twelve property descriptors for CompanionWatchedApp. Slots 0 to 11 must stay
        /// in step with the array length and with the write order in
        /// CompanionWatchedAppSerializeHandler.
        /// </summary>
        private static JsonPropertyInfo[] CompanionWatchedAppPropInit(JsonSerializerOptions options)
        {
            JsonPropertyInfo[] array = new JsonPropertyInfo[12];
            JsonPropertyInfoValues<string> info = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(CompanionWatchedApp),
                Converter = null,
                Getter = (object obj) => ((CompanionWatchedApp)obj).TrackingKey,
                Setter = delegate(object obj, string value)
                {
                    ((CompanionWatchedApp)obj).TrackingKey = value;
                },
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "TrackingKey",
                JsonPropertyName = "tracking_key"
            };
            array[0] = JsonMetadataServices.CreatePropertyInfo(options, info);
            JsonPropertyInfoValues<string> info2 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(CompanionWatchedApp),
                Converter = null,
                Getter = (object obj) => ((CompanionWatchedApp)obj).DisplayName,
                Setter = delegate(object obj, string value)
                {
                    ((CompanionWatchedApp)obj).DisplayName = value;
                },
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "DisplayName",
                JsonPropertyName = "display_name"
            };
            array[1] = JsonMetadataServices.CreatePropertyInfo(options, info2);
            JsonPropertyInfoValues<string> info3 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(CompanionWatchedApp),
                Converter = null,
                Getter = (object obj) => ((CompanionWatchedApp)obj).State,
                Setter = delegate(object obj, string value)
                {
                    ((CompanionWatchedApp)obj).State = value;
                },
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "State",
                JsonPropertyName = "state"
            };
            array[2] = JsonMetadataServices.CreatePropertyInfo(options, info3);
            JsonPropertyInfoValues<string> info4 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(CompanionWatchedApp),
                Converter = null,
                Getter = (object obj) => ((CompanionWatchedApp)obj).ReasonCode,
                Setter = delegate(object obj, string value)
                {
                    ((CompanionWatchedApp)obj).ReasonCode = value;
                },
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ReasonCode",
                JsonPropertyName = "reason_code"
            };
            array[3] = JsonMetadataServices.CreatePropertyInfo(options, info4);
            JsonPropertyInfoValues<string> info5 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(CompanionWatchedApp),
                Converter = null,
                Getter = (object obj) => ((CompanionWatchedApp)obj).StatusMessage,
                Setter = delegate(object obj, string value)
                {
                    ((CompanionWatchedApp)obj).StatusMessage = value;
                },
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "StatusMessage",
                JsonPropertyName = "status_message"
            };
            array[4] = JsonMetadataServices.CreatePropertyInfo(options, info5);
            // DailyLimitSeconds is a non-nullable int, so a JSON null for daily_limit_seconds
            // cannot be stored in it, unlike remaining_seconds just below.
            JsonPropertyInfoValues<int> info6 = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(CompanionWatchedApp),
                Converter = null,
                Getter = (object obj) => ((CompanionWatchedApp)obj).DailyLimitSeconds,
                Setter = delegate(object obj, int value)
                {
                    ((CompanionWatchedApp)obj).DailyLimitSeconds = value;
                },
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "DailyLimitSeconds",
                JsonPropertyName = "daily_limit_seconds"
            };
            array[5] = JsonMetadataServices.CreatePropertyInfo(options, info6);
            // RemainingSeconds is int?, so both "remaining_seconds":null and a number such as 90
            // deserialize successfully, to null and 90 respectively.
            JsonPropertyInfoValues<int?> info7 = new JsonPropertyInfoValues<int?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(CompanionWatchedApp),
                Converter = null,
                Getter = (object obj) => ((CompanionWatchedApp)obj).RemainingSeconds,
                Setter = delegate(object obj, int? value)
                {
                    ((CompanionWatchedApp)obj).RemainingSeconds = value;
                },
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "RemainingSeconds",
                JsonPropertyName = "remaining_seconds"
            };
            array[6] = JsonMetadataServices.CreatePropertyInfo(options, info7);
            JsonPropertyInfoValues<int> info8 = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(CompanionWatchedApp),
                Converter = null,
                Getter = (object obj) => ((CompanionWatchedApp)obj).ActiveProcessCount,
                Setter = delegate(object obj, int value)
                {
                    ((CompanionWatchedApp)obj).ActiveProcessCount = value;
                },
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ActiveProcessCount",
                JsonPropertyName = "active_process_count"
            };
            array[7] = JsonMetadataServices.CreatePropertyInfo(options, info8);
            // ActiveProcessIds is a List<int>. The setter stores whatever list the reader
            // produced, and the converter for it comes from the options because Converter is null.
            JsonPropertyInfoValues<List<int>> info9 = new JsonPropertyInfoValues<List<int>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(CompanionWatchedApp),
                Converter = null,
                Getter = (object obj) => ((CompanionWatchedApp)obj).ActiveProcessIds,
                Setter = delegate(object obj, List<int> value)
                {
                    ((CompanionWatchedApp)obj).ActiveProcessIds = value;
                },
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ActiveProcessIds",
                JsonPropertyName = "active_process_ids"
            };
            array[8] = JsonMetadataServices.CreatePropertyInfo(options, info9);
            // TemporaryUnlockUntil is nullable, so JSON null maps to a null value instead of
            // causing an error as it would for the non-nullable timestamps.
            JsonPropertyInfoValues<DateTimeOffset?> info10 = new JsonPropertyInfoValues<DateTimeOffset?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(CompanionWatchedApp),
                Converter = null,
                Getter = (object obj) => ((CompanionWatchedApp)obj).TemporaryUnlockUntil,
                Setter = delegate(object obj, DateTimeOffset? value)
                {
                    ((CompanionWatchedApp)obj).TemporaryUnlockUntil = value;
                },
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "TemporaryUnlockUntil",
                JsonPropertyName = "temporary_unlock_until"
            };
            array[9] = JsonMetadataServices.CreatePropertyInfo(options, info10);
            JsonPropertyInfoValues<DateTimeOffset?> info11 = new JsonPropertyInfoValues<DateTimeOffset?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(CompanionWatchedApp),
                Converter = null,
                Getter = (object obj) => ((CompanionWatchedApp)obj).ScheduleNextChangeUtc,
                Setter = delegate(object obj, DateTimeOffset? value)
                {
                    ((CompanionWatchedApp)obj).ScheduleNextChangeUtc = value;
                },
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ScheduleNextChangeUtc",
                JsonPropertyName = "schedule_next_change_utc"
            };
            array[10] = JsonMetadataServices.CreatePropertyInfo(options, info11);
            // ScheduleAllowedAfterChange is bool?, so the key can carry true, false or null, and
            // null is kept distinct from false.
            JsonPropertyInfoValues<bool?> info12 = new JsonPropertyInfoValues<bool?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(CompanionWatchedApp),
                Converter = null,
                Getter = (object obj) => ((CompanionWatchedApp)obj).ScheduleAllowedAfterChange,
                Setter = delegate(object obj, bool? value)
                {
                    ((CompanionWatchedApp)obj).ScheduleAllowedAfterChange = value;
                },
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ScheduleAllowedAfterChange",
                JsonPropertyName = "schedule_allowed_after_change"
            };
            // Slot 11 fills the last entry of the twelve-element array.
            array[11] = JsonMetadataServices.CreatePropertyInfo(options, info12);
            return array;
        }

        /// <summary>
        /// Fast writer for CompanionWatchedApp. A null instance becomes JSON null. Plain strings
        /// and ints are written directly. Nullable values and the list are written by first
        /// emitting the property name and then delegating the value to another serializer entry
        /// point, so the key is always present even when the value is null.
        /// </summary>
        private void CompanionWatchedAppSerializeHandler(Utf8JsonWriter writer, CompanionWatchedApp value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
            }
            else
            {
                // Every write between this call and WriteEndObject lands inside this one object;
                // the start and end calls must stay paired.
                writer.WriteStartObject();
                writer.WriteString(PropName_tracking_key, value.TrackingKey);
                writer.WriteString(PropName_display_name, value.DisplayName);
                writer.WriteString(PropName_state, value.State);
                writer.WriteString(PropName_reason_code, value.ReasonCode);
                writer.WriteString(PropName_status_message, value.StatusMessage);
                writer.WriteNumber(PropName_daily_limit_seconds, value.DailyLimitSeconds);
                // WritePropertyName must come first, because the Serialize call that follows
                // writes only a value and not a key.
                writer.WritePropertyName(PropName_remaining_seconds);
                // Uses the NullableInt32 type info, so a null RemainingSeconds yields
                // "remaining_seconds":null and 90 yields "remaining_seconds":90.
                JsonSerializer.Serialize(writer, value.RemainingSeconds, NullableInt32);
                writer.WriteNumber(PropName_active_process_count, value.ActiveProcessCount);
                writer.WritePropertyName(PropName_active_process_ids);
                // The list is written through ListInt32SerializeHandler rather than
                // JsonSerializer.Serialize, directly after the active_process_ids key has been
                // emitted.
                ListInt32SerializeHandler(writer, value.ActiveProcessIds);
                writer.WritePropertyName(PropName_temporary_unlock_until);
                // Both nullable timestamps go through the NullableDateTimeOffset type info, so
                // null is written as JSON null and a value as a string.
                JsonSerializer.Serialize(writer, value.TemporaryUnlockUntil, NullableDateTimeOffset);
                writer.WritePropertyName(PropName_schedule_next_change_utc);
                JsonSerializer.Serialize(writer, value.ScheduleNextChangeUtc, NullableDateTimeOffset);
                writer.WritePropertyName(PropName_schedule_allowed_after_change);
                // NullableBoolean writes true, false or null, matching the three states the bool?
                // descriptor accepts on read.
                JsonSerializer.Serialize(writer, value.ScheduleAllowedAfterChange, NullableBoolean);
                writer.WriteEndObject();
            }
        }

        /// <summary>
        /// Uses the same lazy caching as CompanionWatchedApp: the first read calls
        /// Options.GetTypeInfo and later reads return the stored field. The cast relies on the
        /// resolver returning info for CompanionWebGuardLiveness.
        /// </summary>
        public JsonTypeInfo<CompanionWebGuardLiveness> CompanionWebGuardLiveness
        {
            get
            {
                return _CompanionWebGuardLiveness ?? (_CompanionWebGuardLiveness = (JsonTypeInfo<CompanionWebGuardLiveness>)(object)Options.GetTypeInfo(typeof(CompanionWebGuardLiveness)));
            }
        }

        /// <summary>
        /// Builds the type info for CompanionWebGuardLiveness in the same way as
        /// Create_CompanionWatchedApp. It uses CompanionWebGuardLivenessPropInit for the lazy
        /// property list and CompanionWebGuardLivenessSerializeHandler for direct writing.
        /// </summary>
        private JsonTypeInfo<CompanionWebGuardLiveness> Create_CompanionWebGuardLiveness(JsonSerializerOptions options)
        {
            JsonTypeInfo<CompanionWebGuardLiveness> orCreateTypeInfo;
            // As for CompanionWatchedApp, an info returned by this check is kept unchanged, and
            // the object metadata below is built only when none is returned.
            if (!TryGetTypeInfoForRuntimeCustomConverter<CompanionWebGuardLiveness>(options, out orCreateTypeInfo))
            {
                JsonObjectInfoValues<CompanionWebGuardLiveness> info = new JsonObjectInfoValues<CompanionWebGuardLiveness>
                {
                    ObjectCreator = () => new CompanionWebGuardLiveness(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = (JsonSerializerContext _) => CompanionWebGuardLivenessPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    SerializeHandler = CompanionWebGuardLivenessSerializeHandler
                };
                // The parameterless ObjectCreator means deserialization builds an empty
                // CompanionWebGuardLiveness and then sets properties from the descriptor list.
                orCreateTypeInfo = JsonMetadataServices.CreateObjectInfo(options, info);
                orCreateTypeInfo.NumberHandling = null;
            }

            // Set on both branches, so the returned info always names this context as the resolver
            // it came from.
            orCreateTypeInfo.OriginatingResolver = this;
            return orCreateTypeInfo;
        }
    }
}
