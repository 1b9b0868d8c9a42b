/*
 * Describes how CompanionPipeResponse maps to and from JSON for this serializer context.
 * Create_CompanionPipeResponse uses a converter that the options supply at run time when one
 * exists. Otherwise it registers three things: a parameterless creator, a delayed call to
 * CompanionPipeResponsePropInit for the fifteen property descriptors, and
 * CompanionPipeResponseSerializeHandler as a direct writer. Each descriptor pairs a CLR property
 * with a snake_case JSON name and with typed getter and setter delegates, which reading and
 * metadata-based writing use. The direct writer emits the same fifteen properties in the same
 * order, handing each nested list or object to the handler for its element type.
 */
using SolleTor.Monitor.Contracts;
using System;
using System.Collections.Generic;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace SolleTor.Monitor.NamedPipes
{
    internal partial class CompanionPipeJsonSerializerContext : JsonSerializerContext, IJsonTypeInfoResolver
    {
        /// <summary>
        /// Returns the metadata for CompanionPipeResponse bound to the given options. Both branches
        /// end at the same resolver assignment, so the result is tagged with this context whether
        /// it came from a custom converter or from the object description.
        /// </summary>
        private JsonTypeInfo<global::SolleTor.Monitor.Contracts.CompanionPipeResponse> Create_CompanionPipeResponse(JsonSerializerOptions options)
        {
            // When the options carry a converter for CompanionPipeResponse, that converter's
            // metadata is used. The whole object description below is then skipped, including the
            // direct writer, so the converter alone decides the wire format.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::SolleTor.Monitor.Contracts.CompanionPipeResponse>(options, out JsonTypeInfo<global::SolleTor.Monitor.Contracts.CompanionPipeResponse> jsonTypeInfo))
            {
                // The object description tells the serializer how to create an instance, where
                // property metadata comes from, and which method writes an instance directly.
                JsonObjectInfoValues<global::SolleTor.Monitor.Contracts.CompanionPipeResponse> objectInfo = new JsonObjectInfoValues<global::SolleTor.Monitor.Contracts.CompanionPipeResponse>
                {
                    // Reading starts from the parameterless constructor and then assigns each
                    // property through the setters built in CompanionPipeResponsePropInit. With no
                    // parameterized creator and no constructor-parameter metadata, JSON values
                    // never reach constructor arguments.
                    ObjectCreator = () => new global::SolleTor.Monitor.Contracts.CompanionPipeResponse(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => CompanionPipeResponsePropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    SerializeHandler = CompanionPipeResponseSerializeHandler
                };

                // Combines the options and the description into object metadata. The property
                // array is not built in this method but comes from the initializer delegate set
                // above.
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::SolleTor.Monitor.Contracts.CompanionPipeResponse>(options, objectInfo);
                // A null NumberHandling sets no per-type rule, so numbers follow whatever the
                // options specify.
                jsonTypeInfo.NumberHandling = null;
            }

            // Marks this context as the resolver that produced the metadata. This runs on both the
            // custom-converter path and the object path.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Builds the fifteen property descriptors, one array slot per property. The direct writer
        /// below keeps its own hard-coded list of the same properties. Adding, removing or
        /// reordering a property therefore means changing the array size, the slot indices and
        /// CompanionPipeResponseSerializeHandler together.
        /// </summary>
        private static JsonPropertyInfo[] CompanionPipeResponsePropInit(JsonSerializerOptions options)
        {
            // The size must equal the number of slots assigned below, here 0 through 14. A smaller
            // array throws IndexOutOfRangeException at the first index past its end, and a larger
            // one leaves null slots.
            var properties = new JsonPropertyInfo[15];

            // Each descriptor gives the declaring type and a getter and setter that cast the
            // untyped instance to CompanionPipeResponse. It also holds the CLR name in
            // PropertyName and the wire name in JsonPropertyName, so ServiceName travels as
            // service_name. Converter, IgnoreCondition and NumberHandling are left null and fall
            // back to the options.
            var info0 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SolleTor.Monitor.Contracts.CompanionPipeResponse),
                Converter = null,
                Getter = static obj => ((global::SolleTor.Monitor.Contracts.CompanionPipeResponse)obj).ServiceName,
                Setter = static (obj, value) => ((global::SolleTor.Monitor.Contracts.CompanionPipeResponse)obj).ServiceName = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ServiceName",
                JsonPropertyName = "service_name"
            };

            // Binds the descriptor to these options; with no converter given, the string converter
            // is looked up through the same options.
            properties[0] = JsonMetadataServices.CreatePropertyInfo(options, info0);
            // service_status carries the service state as plain text, not as an enum or a number.
            var info1 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SolleTor.Monitor.Contracts.CompanionPipeResponse),
                Converter = null,
                Getter = static obj => ((global::SolleTor.Monitor.Contracts.CompanionPipeResponse)obj).ServiceStatus,
                Setter = static (obj, value) => ((global::SolleTor.Monitor.Contracts.CompanionPipeResponse)obj).ServiceStatus = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ServiceStatus",
                JsonPropertyName = "service_status"
            };

            properties[1] = JsonMetadataServices.CreatePropertyInfo(options, info1);
            // GeneratedAtUtc is a DateTimeOffset, so the JSON keeps its offset. The name says UTC,
            // but nothing here converts the value.
            var info2 = new JsonPropertyInfoValues<global::System.DateTimeOffset>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SolleTor.Monitor.Contracts.CompanionPipeResponse),
                Converter = null,
                Getter = static obj => ((global::SolleTor.Monitor.Contracts.CompanionPipeResponse)obj).GeneratedAtUtc,
                Setter = static (obj, value) => ((global::SolleTor.Monitor.Contracts.CompanionPipeResponse)obj).GeneratedAtUtc = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "GeneratedAtUtc",
                JsonPropertyName = "generated_at_utc"
            };

            properties[2] = JsonMetadataServices.CreatePropertyInfo(options, info2);
            // Statuses is the first of several List properties. The element metadata for each list
            // is resolved through the options when the descriptor is bound.
            var info3 = new JsonPropertyInfoValues<global::System.Collections.Generic.List<global::SolleTor.Monitor.Contracts.CompanionQuotaStatus>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SolleTor.Monitor.Contracts.CompanionPipeResponse),
                Converter = null,
                Getter = static obj => ((global::SolleTor.Monitor.Contracts.CompanionPipeResponse)obj).Statuses,
                Setter = static (obj, value) => ((global::SolleTor.Monitor.Contracts.CompanionPipeResponse)obj).Statuses = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Statuses",
                JsonPropertyName = "statuses"
            };

            properties[3] = JsonMetadataServices.CreatePropertyInfo(options, info3);
            var info4 = new JsonPropertyInfoValues<global::System.Collections.Generic.List<global::SolleTor.Monitor.Contracts.CompanionNotification>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SolleTor.Monitor.Contracts.CompanionPipeResponse),
                Converter = null,
                Getter = static obj => ((global::SolleTor.Monitor.Contracts.CompanionPipeResponse)obj).Notifications,
                Setter = static (obj, value) => ((global::SolleTor.Monitor.Contracts.CompanionPipeResponse)obj).Notifications = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Notifications",
                JsonPropertyName = "notifications"
            };

            // Notifications is a list like Statuses; a null list reaches the JSON as whatever its
            // list handler writes for null.
            properties[4] = JsonMetadataServices.CreatePropertyInfo(options, info4);
            var info5 = new JsonPropertyInfoValues<global::System.Collections.Generic.List<global::SolleTor.Monitor.Contracts.CompanionWatchedApp>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SolleTor.Monitor.Contracts.CompanionPipeResponse),
                Converter = null,
                Getter = static obj => ((global::SolleTor.Monitor.Contracts.CompanionPipeResponse)obj).WatchedApps,
                Setter = static (obj, value) => ((global::SolleTor.Monitor.Contracts.CompanionPipeResponse)obj).WatchedApps = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "WatchedApps",
                JsonPropertyName = "watched_apps"
            };

            properties[5] = JsonMetadataServices.CreatePropertyInfo(options, info5);
            var info6 = new JsonPropertyInfoValues<global::System.Collections.Generic.List<global::SolleTor.Monitor.Contracts.CompanionPathPermissionRequest>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SolleTor.Monitor.Contracts.CompanionPipeResponse),
                Converter = null,
                Getter = static obj => ((global::SolleTor.Monitor.Contracts.CompanionPipeResponse)obj).PathPermissionRequests,
                Setter = static (obj, value) => ((global::SolleTor.Monitor.Contracts.CompanionPipeResponse)obj).PathPermissionRequests = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "PathPermissionRequests",
                JsonPropertyName = "path_permission_requests"
            };

            properties[6] = JsonMetadataServices.CreatePropertyInfo(options, info6);
            var info7 = new JsonPropertyInfoValues<global::System.Collections.Generic.List<global::SolleTor.Monitor.Contracts.CompanionUnknownAppCandidate>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SolleTor.Monitor.Contracts.CompanionPipeResponse),
                Converter = null,
                Getter = static obj => ((global::SolleTor.Monitor.Contracts.CompanionPipeResponse)obj).UnknownAppCandidates,
                Setter = static (obj, value) => ((global::SolleTor.Monitor.Contracts.CompanionPipeResponse)obj).UnknownAppCandidates = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "UnknownAppCandidates",
                JsonPropertyName = "unknown_app_candidates"
            };

            // unknown_app_candidates and approved_apps are two separate lists of different element
            // types and are not merged anywhere in this code.
            properties[7] = JsonMetadataServices.CreatePropertyInfo(options, info7);
            var info8 = new JsonPropertyInfoValues<global::System.Collections.Generic.List<global::SolleTor.Monitor.Contracts.CompanionApprovedApp>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SolleTor.Monitor.Contracts.CompanionPipeResponse),
                Converter = null,
                Getter = static obj => ((global::SolleTor.Monitor.Contracts.CompanionPipeResponse)obj).ApprovedApps,
                Setter = static (obj, value) => ((global::SolleTor.Monitor.Contracts.CompanionPipeResponse)obj).ApprovedApps = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ApprovedApps",
                JsonPropertyName = "approved_apps"
            };

            properties[8] = JsonMetadataServices.CreatePropertyInfo(options, info8);
            // DeviceLockCommand is a single nested object rather than a list, which is why the
            // writer calls an object handler for it instead of a list handler.
            var info9 = new JsonPropertyInfoValues<global::SolleTor.Monitor.Contracts.CompanionDeviceLockCommand>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SolleTor.Monitor.Contracts.CompanionPipeResponse),
                Converter = null,
                Getter = static obj => ((global::SolleTor.Monitor.Contracts.CompanionPipeResponse)obj).DeviceLockCommand,
                Setter = static (obj, value) => ((global::SolleTor.Monitor.Contracts.CompanionPipeResponse)obj).DeviceLockCommand = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "DeviceLockCommand",
                JsonPropertyName = "device_lock_command"
            };

            properties[9] = JsonMetadataServices.CreatePropertyInfo(options, info9);
            var info10 = new JsonPropertyInfoValues<global::System.Collections.Generic.List<global::SolleTor.Monitor.Contracts.CompanionProcessCloseCommand>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SolleTor.Monitor.Contracts.CompanionPipeResponse),
                Converter = null,
                Getter = static obj => ((global::SolleTor.Monitor.Contracts.CompanionPipeResponse)obj).ProcessCloseCommands,
                Setter = static (obj, value) => ((global::SolleTor.Monitor.Contracts.CompanionPipeResponse)obj).ProcessCloseCommands = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ProcessCloseCommands",
                JsonPropertyName = "process_close_commands"
            };

            properties[10] = JsonMetadataServices.CreatePropertyInfo(options, info10);
            // ControlResult is the other single nested object; all other non-string slots from 3
            // through 13 hold lists.
            var info11 = new JsonPropertyInfoValues<global::SolleTor.Monitor.Contracts.CompanionControlResult>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SolleTor.Monitor.Contracts.CompanionPipeResponse),
                Converter = null,
                Getter = static obj => ((global::SolleTor.Monitor.Contracts.CompanionPipeResponse)obj).ControlResult,
                Setter = static (obj, value) => ((global::SolleTor.Monitor.Contracts.CompanionPipeResponse)obj).ControlResult = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ControlResult",
                JsonPropertyName = "control_result"
            };

            properties[11] = JsonMetadataServices.CreatePropertyInfo(options, info11);
            var info12 = new JsonPropertyInfoValues<global::System.Collections.Generic.List<global::SolleTor.Monitor.Contracts.CompanionWebVerdict>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SolleTor.Monitor.Contracts.CompanionPipeResponse),
                Converter = null,
                Getter = static obj => ((global::SolleTor.Monitor.Contracts.CompanionPipeResponse)obj).WebVerdicts,
                Setter = static (obj, value) => ((global::SolleTor.Monitor.Contracts.CompanionPipeResponse)obj).WebVerdicts = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "WebVerdicts",
                JsonPropertyName = "web_verdicts"
            };

            properties[12] = JsonMetadataServices.CreatePropertyInfo(options, info12);
            var info13 = new JsonPropertyInfoValues<global::System.Collections.Generic.List<global::SolleTor.Monitor.Contracts.CompanionGuidanceMessage>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SolleTor.Monitor.Contracts.CompanionPipeResponse),
                Converter = null,
                Getter = static obj => ((global::SolleTor.Monitor.Contracts.CompanionPipeResponse)obj).GuidanceMessages,
                Setter = static (obj, value) => ((global::SolleTor.Monitor.Contracts.CompanionPipeResponse)obj).GuidanceMessages = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "GuidanceMessages",
                JsonPropertyName = "guidance_messages"
            };

            properties[13] = JsonMetadataServices.CreatePropertyInfo(options, info13);
            // Error is the only property declared as a nullable string, so its getter may return
            // null on the writing path.
            var info14 = new JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SolleTor.Monitor.Contracts.CompanionPipeResponse),
                Converter = null,
                Getter = static obj => ((global::SolleTor.Monitor.Contracts.CompanionPipeResponse)obj).Error,
                Setter = static (obj, value) => ((global::SolleTor.Monitor.Contracts.CompanionPipeResponse)obj).Error = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Error",
                JsonPropertyName = "error"
            };

            // Slot 14 is the last one, matching the array size of 15 allocated at the top.
            properties[14] = JsonMetadataServices.CreatePropertyInfo(options, info14);

            // Metadata-based writing and reading use these descriptors in this array's order.
            return properties;
        }

        /// <summary>
        /// Writes an instance straight to the Utf8JsonWriter without consulting the property
        /// descriptors. Changes to names or ignore conditions in the metadata do not reach this
        /// path. Every one of the fifteen property names is always written, whatever its value.
        /// </summary>
        private void CompanionPipeResponseSerializeHandler(Utf8JsonWriter writer, global::SolleTor.Monitor.Contracts.CompanionPipeResponse? value)
        {
            // A null response becomes the JSON literal null. No object is opened in that case, so
            // the early return needs no WriteEndObject.
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            // Opens the response object. It must be balanced by the WriteEndObject at the end, or
            // the writer is left inside an unclosed object.
            writer.WriteStartObject();
            // WriteString with a null string writes the property with a JSON null value, so a
            // missing ServiceName still appears as service_name: null.
            writer.WriteString(PropName_service_name, value.ServiceName);
            writer.WriteString(PropName_service_status, value.ServiceStatus);
            // The DateTimeOffset is written as an ISO 8601 string that includes its offset.
            writer.WriteString(PropName_generated_at_utc, value.GeneratedAtUtc);
            // For nested values the name is written first, and the called handler writes only the
            // value that follows it. Skipping either step would leave the writer with a name and
            // no value, or a value and no name.
            writer.WritePropertyName(PropName_statuses);
            // Hands the list to the CompanionQuotaStatus list handler, which writes exactly one
            // value, the array or null, after the pending name.
            ListCompanionQuotaStatusSerializeHandler(writer, value.Statuses);
            writer.WritePropertyName(PropName_notifications);
            ListCompanionNotificationSerializeHandler(writer, value.Notifications);
            writer.WritePropertyName(PropName_watched_apps);
            ListCompanionWatchedAppSerializeHandler(writer, value.WatchedApps);
            writer.WritePropertyName(PropName_path_permission_requests);
            ListCompanionPathPermissionRequestSerializeHandler(writer, value.PathPermissionRequests);
            writer.WritePropertyName(PropName_unknown_app_candidates);
            ListCompanionUnknownAppCandidateSerializeHandler(writer, value.UnknownAppCandidates);
            writer.WritePropertyName(PropName_approved_apps);
            ListCompanionApprovedAppSerializeHandler(writer, value.ApprovedApps);
            writer.WritePropertyName(PropName_device_lock_command);
            // DeviceLockCommand goes through its single-object handler rather than a list handler,
            // mirroring slot 9 in the descriptor array.
            CompanionDeviceLockCommandSerializeHandler(writer, value.DeviceLockCommand);
            writer.WritePropertyName(PropName_process_close_commands);
            // ProcessCloseCommands follows the lock command, in the same position as slot 10 of
            // the descriptor array.
            ListCompanionProcessCloseCommandSerializeHandler(writer, value.ProcessCloseCommands);
            writer.WritePropertyName(PropName_control_result);
            // ControlResult, like DeviceLockCommand, is written through a single-object handler.
            CompanionControlResultSerializeHandler(writer, value.ControlResult);
            writer.WritePropertyName(PropName_web_verdicts);
            ListCompanionWebVerdictSerializeHandler(writer, value.WebVerdicts);
            writer.WritePropertyName(PropName_guidance_messages);
            ListCompanionGuidanceMessageSerializeHandler(writer, value.GuidanceMessages);
            // Error is written last. A null Error gives error: null rather than leaving the
            // property out, so readers always see the key.
            writer.WriteString(PropName_error, value.Error);
            // Closes the object opened at WriteStartObject. Keeping the writes in the same order
            // as the descriptor array gives both writing paths the same property order.
            writer.WriteEndObject();
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for type "global::SolleTor.Monitor.Contracts.CompanionProcessCloseCommand"
        /// </summary>
        public JsonTypeInfo<global::SolleTor.Monitor.Contracts.CompanionProcessCloseCommand> CompanionProcessCloseCommand => _CompanionProcessCloseCommand ??= (JsonTypeInfo<global::SolleTor.Monitor.Contracts.CompanionProcessCloseCommand>)Options.GetTypeInfo(typeof(global::SolleTor.Monitor.Contracts.CompanionProcessCloseCommand));
    }
}
