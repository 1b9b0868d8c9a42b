#pragma warning disable CS0162 // Unreachable code is present when property is statically set to true.
#pragma warning disable CS0219 // Variable is assigned but its value is never used.
#pragma warning disable CS1591 // Compensate for https://github.com/dotnet/roslyn/issues/54103
namespace SolleTor.Monitor.NamedPipes
{
    /// <summary>
    /// <para>Provides metadata about a set of JSON contracts, precomputed at compile time.</para>
    /// <para>These include <see cref="System.Text.Json.Serialization.Metadata.JsonTypeInfo"/> instances for types in <c>Metadata</c> mode, optionally
    /// a JsonSerializerOptions instance for <c>Default</c> mode, and combinations of options for <c>Serialization</c> mode, specified via <see cref="System.Text.Json.Serialization.JsonSourceGenerationOptionsAttribute"/>.
    /// </para>
    /// <para>When using <c>Metadata</c> mode, the instance exposes a <see cref="System.Text.Json.Serialization.Metadata.JsonTypeInfo" /> for each type annotated with <see cref="System.Text.Json.Serialization.JsonSerializableAttribute"/>.</para>
    /// <para>When using only <c>Serialization</c> mode, the instance exposes a <see cref="System.Text.Json.Serialization.Metadata.JsonTypeInfo" /> for each option combination.</para>
    /// <para>When using only <c>Default</c> mode, the instance exposes a <see cref="System.Text.Json.JsonSerializerOptions" /> for use with reflection-based serialization.</para>
    /// <para>This composition allows for schema-specific <see cref="System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver" /> instances to be composed together as a single unit using <see cref="System.Text.Json.Serialization.Metadata.JsonTypeInfoResolver.Combine(System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver?[])" />.</para>
    /// </summary>
    internal partial class CompanionPipeJsonSerializerContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SolleTor.Monitor.Contracts.CompanionPipeRequest> CompanionPipeRequest
        {
            get => _CompanionPipeRequest ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SolleTor.Monitor.Contracts.CompanionPipeRequest>)Options.GetTypeInfo(typeof(global::SolleTor.Monitor.Contracts.CompanionPipeRequest));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SolleTor.Monitor.Contracts.CompanionPipeRequest> Create_CompanionPipeRequest(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::SolleTor.Monitor.Contracts.CompanionPipeRequest>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SolleTor.Monitor.Contracts.CompanionPipeRequest> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::SolleTor.Monitor.Contracts.CompanionPipeRequest>
                {
                    ObjectCreator = static () => new global::SolleTor.Monitor.Contracts.CompanionPipeRequest(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => CompanionPipeRequestPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::SolleTor.Monitor.Contracts.CompanionPipeRequest).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = CompanionPipeRequestSerializeHandler
                };
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::SolleTor.Monitor.Contracts.CompanionPipeRequest>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] CompanionPathPermissionRequestPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[6];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SolleTor.Monitor.Contracts.CompanionPathPermissionRequest),
                Converter = null,
                Getter = static obj => ((global::SolleTor.Monitor.Contracts.CompanionPathPermissionRequest)obj).TrackingKey,
                Setter = static (obj, value) => ((global::SolleTor.Monitor.Contracts.CompanionPathPermissionRequest)obj).TrackingKey = value!,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "TrackingKey",
                JsonPropertyName = "tracking_key",
                AttributeProviderFactory = static () => typeof(global::SolleTor.Monitor.Contracts.CompanionPathPermissionRequest).GetProperty("TrackingKey", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info0);
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SolleTor.Monitor.Contracts.CompanionPathPermissionRequest),
                Converter = null,
                Getter = static obj => ((global::SolleTor.Monitor.Contracts.CompanionPathPermissionRequest)obj).DisplayName,
                Setter = static (obj, value) => ((global::SolleTor.Monitor.Contracts.CompanionPathPermissionRequest)obj).DisplayName = value!,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "DisplayName",
                JsonPropertyName = "display_name",
                AttributeProviderFactory = static () => typeof(global::SolleTor.Monitor.Contracts.CompanionPathPermissionRequest).GetProperty("DisplayName", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info1);
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;

            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SolleTor.Monitor.Contracts.CompanionPathPermissionRequest),
                Converter = null,
                Getter = static obj => ((global::SolleTor.Monitor.Contracts.CompanionPathPermissionRequest)obj).ExecutablePath,
                Setter = static (obj, value) => ((global::SolleTor.Monitor.Contracts.CompanionPathPermissionRequest)obj).ExecutablePath = value!,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "ExecutablePath",
                JsonPropertyName = "executable_path",
                AttributeProviderFactory = static () => typeof(global::SolleTor.Monitor.Contracts.CompanionPathPermissionRequest).GetProperty("ExecutablePath", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info2);
            properties[2].IsGetNullable = false;
            properties[2].IsSetNullable = false;

            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.DateTimeOffset>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SolleTor.Monitor.Contracts.CompanionPathPermissionRequest),
                Converter = null,
                Getter = static obj => ((global::SolleTor.Monitor.Contracts.CompanionPathPermissionRequest)obj).LastBlockedAtUtc,
                Setter = static (obj, value) => ((global::SolleTor.Monitor.Contracts.CompanionPathPermissionRequest)obj).LastBlockedAtUtc = value!,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "LastBlockedAtUtc",
                JsonPropertyName = "last_blocked_at_utc",
                AttributeProviderFactory = static () => typeof(global::SolleTor.Monitor.Contracts.CompanionPathPermissionRequest).GetProperty("LastBlockedAtUtc", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(global::System.DateTimeOffset), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.DateTimeOffset>(options, info3);

            var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Nullable<global::System.DateTimeOffset>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SolleTor.Monitor.Contracts.CompanionPathPermissionRequest),
                Converter = null,
                Getter = static obj => ((global::SolleTor.Monitor.Contracts.CompanionPathPermissionRequest)obj).RequestedAtUtc,
                Setter = static (obj, value) => ((global::SolleTor.Monitor.Contracts.CompanionPathPermissionRequest)obj).RequestedAtUtc = value!,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "RequestedAtUtc",
                JsonPropertyName = "requested_at_utc",
                AttributeProviderFactory = static () => typeof(global::SolleTor.Monitor.Contracts.CompanionPathPermissionRequest).GetProperty("RequestedAtUtc", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(global::System.Nullable<global::System.DateTimeOffset>), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Nullable<global::System.DateTimeOffset>>(options, info4);

            var info5 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SolleTor.Monitor.Contracts.CompanionPathPermissionRequest),
                Converter = null,
                Getter = static obj => ((global::SolleTor.Monitor.Contracts.CompanionPathPermissionRequest)obj).State,
                Setter = static (obj, value) => ((global::SolleTor.Monitor.Contracts.CompanionPathPermissionRequest)obj).State = value!,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "State",
                JsonPropertyName = "state",
                AttributeProviderFactory = static () => typeof(global::SolleTor.Monitor.Contracts.CompanionPathPermissionRequest).GetProperty("State", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info5);
            properties[5].IsGetNullable = false;
            properties[5].IsSetNullable = false;

            return properties;
        }

        private void CompanionPathPermissionRequestSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::SolleTor.Monitor.Contracts.CompanionPathPermissionRequest? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            writer.WriteString(PropName_tracking_key, value.TrackingKey);
            writer.WriteString(PropName_display_name, value.DisplayName);
            writer.WriteString(PropName_executable_path, value.ExecutablePath);
            writer.WriteString(PropName_last_blocked_at_utc, value.LastBlockedAtUtc);
            writer.WritePropertyName(PropName_requested_at_utc);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.RequestedAtUtc, NullableDateTimeOffset);
            writer.WriteString(PropName_state, value.State);

            writer.WriteEndObject();
        }
    }
}
#pragma warning restore CS1591
#pragma warning restore CS0162
#pragma warning restore CS0219
