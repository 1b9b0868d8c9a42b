/*
 * Tells System.Text.Json how to read and write the companion pipe's path-permission request, and
 * how to get metadata for the pipe request, without reflection. The property initializer builds
 * six descriptors that map each .NET property to a snake_case JSON name with typed getters and
 * setters. The serialize handler writes the same six fields directly, in the same order, under the
 * same names. Metadata for CompanionPipeRequest is fetched lazily from Options and cached; a
 * converter registered at runtime takes precedence over the built object metadata.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using SolleTor.Monitor.Contracts;

namespace SolleTor.Monitor.NamedPipes;

internal partial class CompanionPipeJsonSerializerContext : JsonSerializerContext, IJsonTypeInfoResolver
{
	/// <summary>
	/// The array slot order matches the write order in
	/// CompanionPathPermissionRequestSerializeHandler. The string setters use the null-forgiving
	/// operator, so a JSON null is stored in the property as null.
	/// </summary>
	private static JsonPropertyInfo[] CompanionPathPermissionRequestPropInit(JsonSerializerOptions options)
	{
		// The length must equal the number of slots filled below, so adding a property means
		// raising it and adding a descriptor.
		JsonPropertyInfo[] properties = new JsonPropertyInfo[6];
		var info0 = new JsonPropertyInfoValues<string>
		{
			IsProperty = true,
			IsPublic = true,
			IsVirtual = false,
			DeclaringType = typeof(CompanionPathPermissionRequest),
			Converter = null,
			Getter = static obj => ((CompanionPathPermissionRequest)obj).TrackingKey,
			Setter = static (obj, value) => ((CompanionPathPermissionRequest)obj).TrackingKey = value!,
			IgnoreCondition = null,
			HasJsonInclude = false,
			IsExtensionData = false,
			NumberHandling = default,
			PropertyName = "TrackingKey",
			JsonPropertyName = "tracking_key"
		};
		properties[0] = JsonMetadataServices.CreatePropertyInfo<string>(options, info0);
		var info1 = new JsonPropertyInfoValues<string>
		{
			IsProperty = true,
			IsPublic = true,
			IsVirtual = false,
			DeclaringType = typeof(CompanionPathPermissionRequest),
			Converter = null,
			Getter = static obj => ((CompanionPathPermissionRequest)obj).DisplayName,
			Setter = static (obj, value) => ((CompanionPathPermissionRequest)obj).DisplayName = value!,
			IgnoreCondition = null,
			HasJsonInclude = false,
			IsExtensionData = false,
			NumberHandling = default,
			PropertyName = "DisplayName",
			JsonPropertyName = "display_name"
		};
		properties[1] = JsonMetadataServices.CreatePropertyInfo<string>(options, info1);
		var info2 = new JsonPropertyInfoValues<string>
		{
			IsProperty = true,
			IsPublic = true,
			IsVirtual = false,
			DeclaringType = typeof(CompanionPathPermissionRequest),
			Converter = null,
			Getter = static obj => ((CompanionPathPermissionRequest)obj).ExecutablePath,
			Setter = static (obj, value) => ((CompanionPathPermissionRequest)obj).ExecutablePath = value!,
			IgnoreCondition = null,
			HasJsonInclude = false,
			IsExtensionData = false,
			NumberHandling = default,
			PropertyName = "ExecutablePath",
			JsonPropertyName = "executable_path"
		};
		properties[2] = JsonMetadataServices.CreatePropertyInfo<string>(options, info2);
		// LastBlockedAtUtc is a non-nullable DateTimeOffset, so a JSON null here cannot be
		// assigned and deserialization fails.
		var info3 = new JsonPropertyInfoValues<DateTimeOffset>
		{
			IsProperty = true,
			IsPublic = true,
			IsVirtual = false,
			DeclaringType = typeof(CompanionPathPermissionRequest),
			Converter = null,
			Getter = static obj => ((CompanionPathPermissionRequest)obj).LastBlockedAtUtc,
			Setter = static (obj, value) => ((CompanionPathPermissionRequest)obj).LastBlockedAtUtc = value,
			IgnoreCondition = null,
			HasJsonInclude = false,
			IsExtensionData = false,
			NumberHandling = default,
			PropertyName = "LastBlockedAtUtc",
			JsonPropertyName = "last_blocked_at_utc"
		};
		properties[3] = JsonMetadataServices.CreatePropertyInfo<DateTimeOffset>(options, info3);
		// RequestedAtUtc is nullable, so a JSON null or a missing value leaves it null.
		var info4 = new JsonPropertyInfoValues<DateTimeOffset?>
		{
			IsProperty = true,
			IsPublic = true,
			IsVirtual = false,
			DeclaringType = typeof(CompanionPathPermissionRequest),
			Converter = null,
			Getter = static obj => ((CompanionPathPermissionRequest)obj).RequestedAtUtc,
			Setter = static (obj, value) => ((CompanionPathPermissionRequest)obj).RequestedAtUtc = value,
			IgnoreCondition = null,
			HasJsonInclude = false,
			IsExtensionData = false,
			NumberHandling = default,
			PropertyName = "RequestedAtUtc",
			JsonPropertyName = "requested_at_utc"
		};
		properties[4] = JsonMetadataServices.CreatePropertyInfo<DateTimeOffset?>(options, info4);
		var info5 = new JsonPropertyInfoValues<string>
		{
			IsProperty = true,
			IsPublic = true,
			IsVirtual = false,
			DeclaringType = typeof(CompanionPathPermissionRequest),
			Converter = null,
			Getter = static obj => ((CompanionPathPermissionRequest)obj).State,
			Setter = static (obj, value) => ((CompanionPathPermissionRequest)obj).State = value!,
			IgnoreCondition = null,
			HasJsonInclude = false,
			IsExtensionData = false,
			NumberHandling = default,
			PropertyName = "State",
			JsonPropertyName = "state"
		};
		properties[5] = JsonMetadataServices.CreatePropertyInfo<string>(options, info5);
		return properties;
	}

	private void CompanionPathPermissionRequestSerializeHandler(Utf8JsonWriter writer, CompanionPathPermissionRequest? value)
	{
		// A null request is written as the JSON literal null rather than as an empty object.
		if (value == null)
		{
			writer.WriteNullValue();
			return;
		}

		writer.WriteStartObject();
		writer.WriteString(PropName_tracking_key, value.TrackingKey);
		writer.WriteString(PropName_display_name, value.DisplayName);
		writer.WriteString(PropName_executable_path, value.ExecutablePath);
		// Utf8JsonWriter writes a DateTimeOffset as an ISO 8601 string that keeps its offset.
		writer.WriteString(PropName_last_blocked_at_utc, value.LastBlockedAtUtc);
		// No WriteString overload takes a nullable timestamp, so the name is written first. The
		// value is then handed to the NullableDateTimeOffset metadata, which writes either null or
		// the timestamp.
		writer.WritePropertyName(PropName_requested_at_utc);
		JsonSerializer.Serialize(writer, value.RequestedAtUtc, NullableDateTimeOffset);
		// A null State is written as JSON null.
		writer.WriteString(PropName_state, value.State);
		writer.WriteEndObject();
	}

	/// <summary>
	/// The first access asks Options for the metadata and stores the cast result in the backing
	/// field. Later accesses return that cached instance.
	/// </summary>
	public JsonTypeInfo<CompanionPipeRequest> CompanionPipeRequest => _CompanionPipeRequest ??= (JsonTypeInfo<CompanionPipeRequest>)Options.GetTypeInfo(typeof(CompanionPipeRequest));

	private JsonTypeInfo<CompanionPipeRequest> Create_CompanionPipeRequest(JsonSerializerOptions options)
	{
		// When a runtime converter handles CompanionPipeRequest, its type info is used and the
		// object metadata below is not built.
		if (!TryGetTypeInfoForRuntimeCustomConverter<CompanionPipeRequest>(options, out JsonTypeInfo<CompanionPipeRequest> jsonTypeInfo))
		{
			JsonObjectInfoValues<CompanionPipeRequest> objectInfo = new JsonObjectInfoValues<CompanionPipeRequest>
			{
				ObjectCreator = static () => new CompanionPipeRequest(),
				PropertyMetadataInitializer = _ => CompanionPipeRequestPropInit(options),
				SerializeHandler = CompanionPipeRequestSerializeHandler
			};
			jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<CompanionPipeRequest>(options, objectInfo);
			jsonTypeInfo.NumberHandling = default;
		}

		// Both branches record this context as the resolver that produced the metadata.
		jsonTypeInfo.OriginatingResolver = this;
		return jsonTypeInfo;
	}
}
