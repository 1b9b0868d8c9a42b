#nullable enable
#pragma warning disable CS0162 // Unreachable code
#pragma warning disable CS0219 // Variable assigned but never used
#pragma warning disable CS8601 // Possible null reference assignment
#pragma warning disable CS8602 // Dereference of a possibly null reference.
#pragma warning disable CS8603 // Possible null reference return.
#pragma warning disable CS9264 // Non-nullable property must contain a non-null value when exiting constructor

namespace SolleTor.Monitor.NamedPipes
{
    internal partial class CompanionPipeJsonSerializerContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SolleTor.Monitor.Contracts.CompanionNotification> CompanionNotification
        {
            get => _CompanionNotification ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SolleTor.Monitor.Contracts.CompanionNotification>)Options.GetTypeInfo(typeof(global::SolleTor.Monitor.Contracts.CompanionNotification));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SolleTor.Monitor.Contracts.CompanionNotification> Create_CompanionNotification(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::SolleTor.Monitor.Contracts.CompanionNotification>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SolleTor.Monitor.Contracts.CompanionNotification>? jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::SolleTor.Monitor.Contracts.CompanionNotification> objectInfo = new()
                {
                    ObjectCreator = static () => new global::SolleTor.Monitor.Contracts.CompanionNotification(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => CompanionNotificationPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    SerializeHandler = CompanionNotificationSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::SolleTor.Monitor.Contracts.CompanionNotification>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] CompanionNotificationPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[9];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SolleTor.Monitor.Contracts.CompanionNotification),
                Converter = null,
                Getter = static obj => ((global::SolleTor.Monitor.Contracts.CompanionNotification)obj).UserSid!,
                Setter = static (obj, value) => ((global::SolleTor.Monitor.Contracts.CompanionNotification)obj).UserSid = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "UserSid",
                JsonPropertyName = "user_sid"
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SolleTor.Monitor.Contracts.CompanionNotification),
                Converter = null,
                Getter = static obj => ((global::SolleTor.Monitor.Contracts.CompanionNotification)obj).Kind!,
                Setter = static (obj, value) => ((global::SolleTor.Monitor.Contracts.CompanionNotification)obj).Kind = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Kind",
                JsonPropertyName = "kind"
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);

            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SolleTor.Monitor.Contracts.CompanionNotification),
                Converter = null,
                Getter = static obj => ((global::SolleTor.Monitor.Contracts.CompanionNotification)obj).AppName!,
                Setter = static (obj, value) => ((global::SolleTor.Monitor.Contracts.CompanionNotification)obj).AppName = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "AppName",
                JsonPropertyName = "app_name"
            };
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info2);

            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SolleTor.Monitor.Contracts.CompanionNotification),
                Converter = null,
                Getter = static obj => ((global::SolleTor.Monitor.Contracts.CompanionNotification)obj).TrackingKey!,
                Setter = static (obj, value) => ((global::SolleTor.Monitor.Contracts.CompanionNotification)obj).TrackingKey = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "TrackingKey",
                JsonPropertyName = "tracking_key"
            };
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info3);

            var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SolleTor.Monitor.Contracts.CompanionNotification),
                Converter = null,
                Getter = static obj => ((global::SolleTor.Monitor.Contracts.CompanionNotification)obj).ExecutablePath!,
                Setter = static (obj, value) => ((global::SolleTor.Monitor.Contracts.CompanionNotification)obj).ExecutablePath = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ExecutablePath",
                JsonPropertyName = "executable_path"
            };
            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info4);

            var info5 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SolleTor.Monitor.Contracts.CompanionNotification),
                Converter = null,
                Getter = static obj => ((global::SolleTor.Monitor.Contracts.CompanionNotification)obj).RemainingSeconds,
                Setter = static (obj, value) => ((global::SolleTor.Monitor.Contracts.CompanionNotification)obj).RemainingSeconds = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "RemainingSeconds",
                JsonPropertyName = "remaining_seconds"
            };
            properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info5);

            var info6 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SolleTor.Monitor.Contracts.CompanionNotification),
                Converter = null,
                Getter = static obj => ((global::SolleTor.Monitor.Contracts.CompanionNotification)obj).Message!,
                Setter = static (obj, value) => ((global::SolleTor.Monitor.Contracts.CompanionNotification)obj).Message = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Message",
                JsonPropertyName = "message"
            };
            properties[6] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info6);

            var info7 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SolleTor.Monitor.Contracts.CompanionNotification),
                Converter = null,
                Getter = static obj => ((global::SolleTor.Monitor.Contracts.CompanionNotification)obj).RequestId!,
                Setter = static (obj, value) => ((global::SolleTor.Monitor.Contracts.CompanionNotification)obj).RequestId = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "RequestId",
                JsonPropertyName = "request_id"
            };
            properties[7] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info7);

            var info8 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.DateTimeOffset>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SolleTor.Monitor.Contracts.CompanionNotification),
                Converter = null,
                Getter = static obj => ((global::SolleTor.Monitor.Contracts.CompanionNotification)obj).CreatedAtUtc,
                Setter = static (obj, value) => ((global::SolleTor.Monitor.Contracts.CompanionNotification)obj).CreatedAtUtc = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "CreatedAtUtc",
                JsonPropertyName = "created_at_utc"
            };
            properties[8] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info8);

            return properties;
        }

        private void CompanionNotificationSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::SolleTor.Monitor.Contracts.CompanionNotification? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteString(PropName_user_sid, value.UserSid);
            writer.WriteString(PropName_kind, value.Kind);
            writer.WriteString(PropName_app_name, value.AppName);
            writer.WriteString(PropName_tracking_key, value.TrackingKey);
            writer.WriteString(PropName_executable_path, value.ExecutablePath);
            writer.WritePropertyName(PropName_remaining_seconds);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.RemainingSeconds, NullableInt32);
            writer.WriteString(PropName_message, value.Message);
            writer.WriteString(PropName_request_id, value.RequestId);
            writer.WriteString(PropName_created_at_utc, value.CreatedAtUtc);
            writer.WriteEndObject();
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SolleTor.Monitor.Contracts.CompanionGuidanceResponse> Create_CompanionGuidanceResponse(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::SolleTor.Monitor.Contracts.CompanionGuidanceResponse>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SolleTor.Monitor.Contracts.CompanionGuidanceResponse>? jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::SolleTor.Monitor.Contracts.CompanionGuidanceResponse> objectInfo = new()
                {
                    ObjectCreator = static () => new global::SolleTor.Monitor.Contracts.CompanionGuidanceResponse(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => CompanionGuidanceResponsePropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    SerializeHandler = CompanionGuidanceResponseSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::SolleTor.Monitor.Contracts.CompanionGuidanceResponse>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] CompanionGuidanceResponsePropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[3];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SolleTor.Monitor.Contracts.CompanionGuidanceResponse),
                Converter = null,
                Getter = static obj => ((global::SolleTor.Monitor.Contracts.CompanionGuidanceResponse)obj).MessageId!,
                Setter = static (obj, value) => ((global::SolleTor.Monitor.Contracts.CompanionGuidanceResponse)obj).MessageId = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "MessageId",
                JsonPropertyName = "message_id"
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SolleTor.Monitor.Contracts.CompanionGuidanceResponse),
                Converter = null,
                Getter = static obj => ((global::SolleTor.Monitor.Contracts.CompanionGuidanceResponse)obj).SelectedResponse!,
                Setter = static (obj, value) => ((global::SolleTor.Monitor.Contracts.CompanionGuidanceResponse)obj).SelectedResponse = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "SelectedResponse",
                JsonPropertyName = "selected_response"
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);

            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SolleTor.Monitor.Contracts.CompanionGuidanceResponse),
                Converter = null,
                Getter = static obj => ((global::SolleTor.Monitor.Contracts.CompanionGuidanceResponse)obj).Action!,
                Setter = static (obj, value) => ((global::SolleTor.Monitor.Contracts.CompanionGuidanceResponse)obj).Action = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Action",
                JsonPropertyName = "action"
            };
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info2);

            return properties;
        }

        private void CompanionGuidanceResponseSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::SolleTor.Monitor.Contracts.CompanionGuidanceResponse? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteString(PropName_message_id, value.MessageId);
            writer.WriteString(PropName_selected_response, value.SelectedResponse);
            writer.WriteString(PropName_action, value.Action);
            writer.WriteEndObject();
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SolleTor.Monitor.Contracts.CompanionPathPermissionRequest> CompanionPathPermissionRequest
        {
            get => _CompanionPathPermissionRequest ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SolleTor.Monitor.Contracts.CompanionPathPermissionRequest>)Options.GetTypeInfo(typeof(global::SolleTor.Monitor.Contracts.CompanionPathPermissionRequest));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SolleTor.Monitor.Contracts.CompanionPathPermissionRequest> Create_CompanionPathPermissionRequest(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::SolleTor.Monitor.Contracts.CompanionPathPermissionRequest>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SolleTor.Monitor.Contracts.CompanionPathPermissionRequest>? jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::SolleTor.Monitor.Contracts.CompanionPathPermissionRequest> objectInfo = new()
                {
                    ObjectCreator = static () => new global::SolleTor.Monitor.Contracts.CompanionPathPermissionRequest(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => CompanionPathPermissionRequestPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    SerializeHandler = CompanionPathPermissionRequestSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::SolleTor.Monitor.Contracts.CompanionPathPermissionRequest>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
