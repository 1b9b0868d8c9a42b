#nullable disable annotations

namespace SolleTor.Monitor.NamedPipes
{
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Text.Json.SourceGeneration", "10.0.14.23019")]
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptionsAttribute(PropertyNameCaseInsensitive = true)]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::SolleTor.Monitor.Contracts.CompanionPipeRequest))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::SolleTor.Monitor.Contracts.CompanionPipeResponse))]
    internal partial class CompanionPipeJsonSerializerContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SolleTor.Monitor.Contracts.CompanionDeviceLockCommand> _CompanionDeviceLockCommand;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SolleTor.Monitor.Contracts.CompanionGuidanceMessage> _CompanionGuidanceMessage;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SolleTor.Monitor.Contracts.CompanionGuidanceResponse> _CompanionGuidanceResponse;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SolleTor.Monitor.Contracts.CompanionNotification> _CompanionNotification;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SolleTor.Monitor.Contracts.CompanionPathPermissionRequest> _CompanionPathPermissionRequest;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SolleTor.Monitor.Contracts.CompanionPipeRequest> _CompanionPipeRequest;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SolleTor.Monitor.Contracts.CompanionPipeResponse> _CompanionPipeResponse;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SolleTor.Monitor.Contracts.CompanionProcessCloseCommand> _CompanionProcessCloseCommand;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SolleTor.Monitor.Contracts.CompanionQuotaStatus> _CompanionQuotaStatus;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SolleTor.Monitor.Contracts.CompanionUnknownAppCandidate> _CompanionUnknownAppCandidate;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SolleTor.Monitor.Contracts.CompanionWatchedApp> _CompanionWatchedApp;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SolleTor.Monitor.Contracts.CompanionWebGuardLiveness> _CompanionWebGuardLiveness;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SolleTor.Monitor.Contracts.CompanionWebVerdict> _CompanionWebVerdict;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SolleTor.Monitor.Contracts.CompanionWebVerdictResult> _CompanionWebVerdictResult;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SolleTor.Monitor.Contracts.CompanionWebVisit> _CompanionWebVisit;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SolleTor.Monitor.Contracts.CompanionWindowState> _CompanionWindowState;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::SolleTor.Monitor.Contracts.CompanionApprovedApp>> _ListCompanionApprovedApp;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::SolleTor.Monitor.Contracts.CompanionGuidanceMessage>> _ListCompanionGuidanceMessage;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::SolleTor.Monitor.Contracts.CompanionNotification>> _ListCompanionNotification;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::SolleTor.Monitor.Contracts.CompanionPathPermissionRequest>> _ListCompanionPathPermissionRequest;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::SolleTor.Monitor.Contracts.CompanionProcessCloseCommand>> _ListCompanionProcessCloseCommand;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::SolleTor.Monitor.Contracts.CompanionQuotaStatus>> _ListCompanionQuotaStatus;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::SolleTor.Monitor.Contracts.CompanionUnknownAppCandidate>> _ListCompanionUnknownAppCandidate;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::SolleTor.Monitor.Contracts.CompanionWatchedApp>> _ListCompanionWatchedApp;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::SolleTor.Monitor.Contracts.CompanionWebVerdict>> _ListCompanionWebVerdict;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::SolleTor.Monitor.Contracts.CompanionWebVisit>> _ListCompanionWebVisit;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::SolleTor.Monitor.Contracts.CompanionWindowState>> _ListCompanionWindowState;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<int>> _ListInt32;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<string>> _ListString;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.DateTimeOffset> _DateTimeOffset;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.DateTimeOffset?> _NullableDateTimeOffset;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<int> _Int32;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<int?> _NullableInt32;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<string> _String;

        private const global::System.Reflection.BindingFlags InstanceMemberBindingFlags = global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic;

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool> _Boolean;
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool> Boolean
        {
            get => _Boolean ?? (_Boolean = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool>)Options.GetTypeInfo(typeof(bool)));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool> Create_Boolean(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<bool>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool> jsonTypeInfo))
            {
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<bool>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.BooleanConverter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool?> _NullableBoolean;
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool?> NullableBoolean
        {
            get => _NullableBoolean ?? (_NullableBoolean = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool?>)Options.GetTypeInfo(typeof(bool?)));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool?> Create_NullableBoolean(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Nullable<bool>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool?> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.JsonConverter converter = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.GetNullableConverter<bool>(options);
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<bool?>(options, converter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SolleTor.Monitor.Contracts.CompanionApprovedApp> _CompanionApprovedApp;
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SolleTor.Monitor.Contracts.CompanionApprovedApp> CompanionApprovedApp
        {
            get => _CompanionApprovedApp ?? (_CompanionApprovedApp = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SolleTor.Monitor.Contracts.CompanionApprovedApp>)Options.GetTypeInfo(typeof(global::SolleTor.Monitor.Contracts.CompanionApprovedApp)));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SolleTor.Monitor.Contracts.CompanionApprovedApp> Create_CompanionApprovedApp(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::SolleTor.Monitor.Contracts.CompanionApprovedApp>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SolleTor.Monitor.Contracts.CompanionApprovedApp> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::SolleTor.Monitor.Contracts.CompanionApprovedApp> objectInfo = new()
                {
                    ObjectCreator = static () => new global::SolleTor.Monitor.Contracts.CompanionApprovedApp(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => CompanionApprovedAppPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::SolleTor.Monitor.Contracts.CompanionApprovedApp).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, global::System.Array.Empty<global::System.Type>(), null),
                    SerializeHandler = CompanionApprovedAppSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::SolleTor.Monitor.Contracts.CompanionApprovedApp>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] CompanionApprovedAppPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[4];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SolleTor.Monitor.Contracts.CompanionApprovedApp),
                Converter = null,
                Getter = static obj => ((global::SolleTor.Monitor.Contracts.CompanionApprovedApp)obj).AppName,
                Setter = static (obj, value) => ((global::SolleTor.Monitor.Contracts.CompanionApprovedApp)obj).AppName = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "AppName",
                JsonPropertyName = "app_name",
                AttributeProviderFactory = static () => typeof(global::SolleTor.Monitor.Contracts.CompanionApprovedApp).GetProperty("AppName", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };

            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info0);
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SolleTor.Monitor.Contracts.CompanionApprovedApp),
                Converter = null,
                Getter = static obj => ((global::SolleTor.Monitor.Contracts.CompanionApprovedApp)obj).ExecutablePath,
                Setter = static (obj, value) => ((global::SolleTor.Monitor.Contracts.CompanionApprovedApp)obj).ExecutablePath = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ExecutablePath",
                JsonPropertyName = "executable_path",
                AttributeProviderFactory = static () => typeof(global::SolleTor.Monitor.Contracts.CompanionApprovedApp).GetProperty("ExecutablePath", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };

            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info1);
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;

            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.DateTimeOffset?>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SolleTor.Monitor.Contracts.CompanionApprovedApp),
                Converter = null,
                Getter = static obj => ((global::SolleTor.Monitor.Contracts.CompanionApprovedApp)obj).ApprovedUntilUtc,
                Setter = static (obj, value) => ((global::SolleTor.Monitor.Contracts.CompanionApprovedApp)obj).ApprovedUntilUtc = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ApprovedUntilUtc",
                JsonPropertyName = "approved_until_utc",
                AttributeProviderFactory = static () => typeof(global::SolleTor.Monitor.Contracts.CompanionApprovedApp).GetProperty("ApprovedUntilUtc", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.DateTimeOffset?), global::System.Array.Empty<global::System.Type>(), null),
            };

            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.DateTimeOffset?>(options, info2);

            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.DateTimeOffset>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SolleTor.Monitor.Contracts.CompanionApprovedApp),
                Converter = null,
                Getter = static obj => ((global::SolleTor.Monitor.Contracts.CompanionApprovedApp)obj).ApprovedAtUtc,
                Setter = static (obj, value) => ((global::SolleTor.Monitor.Contracts.CompanionApprovedApp)obj).ApprovedAtUtc = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ApprovedAtUtc",
                JsonPropertyName = "approved_at_utc",
                AttributeProviderFactory = static () => typeof(global::SolleTor.Monitor.Contracts.CompanionApprovedApp).GetProperty("ApprovedAtUtc", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.DateTimeOffset), global::System.Array.Empty<global::System.Type>(), null),
            };

            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.DateTimeOffset>(options, info3);

            return properties;
        }

        private void CompanionApprovedAppSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::SolleTor.Monitor.Contracts.CompanionApprovedApp value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            writer.WriteString(PropName_app_name, value.AppName);
            writer.WriteString(PropName_executable_path, value.ExecutablePath);
            writer.WritePropertyName(PropName_approved_until_utc);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.ApprovedUntilUtc, NullableDateTimeOffset);
            writer.WriteString(PropName_approved_at_utc, value.ApprovedAtUtc);

            writer.WriteEndObject();
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SolleTor.Monitor.Contracts.CompanionControlResult> _CompanionControlResult;
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SolleTor.Monitor.Contracts.CompanionControlResult> CompanionControlResult
        {
            get => _CompanionControlResult ?? (_CompanionControlResult = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SolleTor.Monitor.Contracts.CompanionControlResult>)Options.GetTypeInfo(typeof(global::SolleTor.Monitor.Contracts.CompanionControlResult)));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SolleTor.Monitor.Contracts.CompanionControlResult> Create_CompanionControlResult(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::SolleTor.Monitor.Contracts.CompanionControlResult>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SolleTor.Monitor.Contracts.CompanionControlResult> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::SolleTor.Monitor.Contracts.CompanionControlResult> objectInfo = new()
                {
                    ObjectCreator = static () => new global::SolleTor.Monitor.Contracts.CompanionControlResult(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => CompanionControlResultPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::SolleTor.Monitor.Contracts.CompanionControlResult).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, global::System.Array.Empty<global::System.Type>(), null),
                    SerializeHandler = CompanionControlResultSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::SolleTor.Monitor.Contracts.CompanionControlResult>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
