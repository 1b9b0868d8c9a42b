/*
 * Describes the pipe contract types to System.Text.Json so that requests and responses can be read
 * and written through explicit getters, setters and write handlers instead of runtime reflection.
 * The context is registered for CompanionPipeRequest and CompanionPipeResponse and matches JSON
 * property names case-insensitively. Each public type-info property pulls its JsonTypeInfo from
 * Options.GetTypeInfo on first use and caches it in its matching field. The Create_ methods build
 * those infos: they first try TryGetTypeInfoForRuntimeCustomConverter, and otherwise use a
 * built-in value converter or an object description. The object description's PropInit method maps
 * each CLR property to a snake_case JSON name, and its serialize handler writes the same names in
 * the same order. Obsolete-member warnings are muted for the whole file and restored after the
 * namespace.
 */
#pragma warning disable CS0618 // Type or member is obsolete

namespace SolleTor.Monitor.NamedPipes
{
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptionsAttribute(PropertyNameCaseInsensitive = true)]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::SolleTor.Monitor.Contracts.CompanionPipeRequest))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::SolleTor.Monitor.Contracts.CompanionPipeResponse))]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Text.Json.SourceGeneration", "8.0.14.22922")]
    internal partial class CompanionPipeJsonSerializerContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        /// <summary>
        /// Backing caches for the type-info properties, one per type reachable from the request and
        /// response graph; a null field means the info has not been resolved through Options yet.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool> _Boolean;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool?> _NullableBoolean;
        /// <summary>
        /// Contract object types get their own cache so that nested objects inside a request or
        /// response reuse one resolved info instead of resolving again for every occurrence.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SolleTor.Monitor.Contracts.CompanionApprovedApp> _CompanionApprovedApp;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SolleTor.Monitor.Contracts.CompanionControlResult> _CompanionControlResult;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SolleTor.Monitor.Contracts.CompanionDeviceLockCommand> _CompanionDeviceLockCommand;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SolleTor.Monitor.Contracts.CompanionGuidanceMessage> _CompanionGuidanceMessage;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SolleTor.Monitor.Contracts.CompanionGuidanceResponse> _CompanionGuidanceResponse;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SolleTor.Monitor.Contracts.CompanionNotification> _CompanionNotification;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SolleTor.Monitor.Contracts.CompanionPathPermissionRequest> _CompanionPathPermissionRequest;
        /// <summary>
        /// The two root types named in the JsonSerializable attributes; every other cached type
        /// here is reached through their properties.
        /// </summary>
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
        /// <summary>
        /// List caches cover the collection-valued properties of the contracts; each list element
        /// is written with the element type's info cached above.
        /// </summary>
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
        /// <summary>
        /// Primitive lists and scalar caches below serve the properties of the contracts, for
        /// example the int counts and string fields of CompanionControlResult.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<int>> _ListInt32;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<string>> _ListString;
        /// <summary>
        /// A non-nullable DateTimeOffset is kept apart from the nullable one because the two need
        /// different converters, for example for ApprovedAtUtc and ApprovedUntilUtc.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.DateTimeOffset> _DateTimeOffset;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<int> _Int32;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<int?> _NullableInt32;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<string> _String;
        /// <summary>
        /// Lazy accessor: the first read calls Options.GetTypeInfo, which routes back to this
        /// resolver, and stores the cast result; later reads return the field. There is no lock, so
        /// two threads racing on the first read may both resolve, and the later assignment is the
        /// one kept.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool> Boolean => _Boolean ?? (_Boolean = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool>)Options.GetTypeInfo(typeof(bool)));
        /// <summary>
        /// Same lazy pattern for bool?, kept separate from Boolean because a nullable value must
        /// also accept and emit JSON null.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool?> NullableBoolean => _NullableBoolean ?? (_NullableBoolean = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool?>)Options.GetTypeInfo(typeof(bool?)));
        /// <summary>
        /// The cast to the generic JsonTypeInfo&lt;T&gt; lets callers pass this straight to typed
        /// JsonSerializer overloads; it would throw if the options returned info for a different
        /// type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SolleTor.Monitor.Contracts.CompanionApprovedApp> CompanionApprovedApp => _CompanionApprovedApp ?? (_CompanionApprovedApp = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SolleTor.Monitor.Contracts.CompanionApprovedApp>)Options.GetTypeInfo(typeof(global::SolleTor.Monitor.Contracts.CompanionApprovedApp)));
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SolleTor.Monitor.Contracts.CompanionControlResult> CompanionControlResult => _CompanionControlResult ?? (_CompanionControlResult = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SolleTor.Monitor.Contracts.CompanionControlResult>)Options.GetTypeInfo(typeof(global::SolleTor.Monitor.Contracts.CompanionControlResult)));
        /// <summary>
        /// Cache read through the NullableDateTimeOffset property, which
        /// CompanionApprovedAppSerializeHandler uses to write ApprovedUntilUtc.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.DateTimeOffset?> _NullableDateTimeOffset;
        /// <summary>
        /// Builds the bool metadata when the options ask for it; the result is the value that the
        /// Boolean accessor eventually caches.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool> Create_Boolean(global::System.Text.Json.JsonSerializerOptions options)
        {
            // When TryGetTypeInfoForRuntimeCustomConverter supplies type info, that info is used
            // as is and the built-in converter below is skipped.
            if (!TryGetTypeInfoForRuntimeCustomConverter<bool>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool> jsonTypeInfo))
            {
                // Fallback: a plain value info around the library's BooleanConverter, which reads
                // only the JSON literals true and false.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<bool>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.BooleanConverter);
            }

            // Both branches stamp this context as the originating resolver, so the info is tied to
            // the resolver that produced it even when it came from the custom-converter path.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// Builds bool? metadata on top of the bool converter rather than with a converter of its
        /// own.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool?> Create_NullableBoolean(global::System.Text.Json.JsonSerializerOptions options)
        {
            // Checked first so that a converter for bool? supplied at run time takes precedence
            // over the wrapped converter built below.
            if (!TryGetTypeInfoForRuntimeCustomConverter<bool?>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool?> jsonTypeInfo))
            {
                // GetNullableConverter wraps the bool converter from these options, so a JSON null
                // reads as a null bool? and any other token is passed to the bool converter; the
                // variable name numberConverter is used as it stands even though it holds a bool
                // converter.
                global::System.Text.Json.Serialization.JsonConverter? numberConverter = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.GetNullableConverter<bool>(options);
                // The wrapped converter becomes the value info for bool?, mirroring Create_Boolean
                // but with nullable semantics.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<bool?>(options, numberConverter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// Builds object metadata for CompanionApprovedApp; properties are created lazily and
        /// writing can go through the dedicated handler.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SolleTor.Monitor.Contracts.CompanionApprovedApp> Create_CompanionApprovedApp(global::System.Text.Json.JsonSerializerOptions options)
        {
            // As with the scalars, info from TryGetTypeInfoForRuntimeCustomConverter replaces the
            // whole object description below.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::SolleTor.Monitor.Contracts.CompanionApprovedApp>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SolleTor.Monitor.Contracts.CompanionApprovedApp> jsonTypeInfo))
            {
                // Deserialization creates an empty instance with the parameterless constructor and
                // then assigns each property through its setter, so no constructor parameters are
                // described.
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::SolleTor.Monitor.Contracts.CompanionApprovedApp> objectInfo = new()
                {
                    ObjectCreator = static() => new global::SolleTor.Monitor.Contracts.CompanionApprovedApp(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => CompanionApprovedAppPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    SerializeHandler = CompanionApprovedAppSerializeHandler
                };

                // CreateObjectInfo runs PropertyMetadataInitializer only when the property list is
                // needed, so CompanionApprovedAppPropInit is called with the options captured
                // here, not at construction.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::SolleTor.Monitor.Contracts.CompanionApprovedApp>(options, objectInfo);
                // A null NumberHandling leaves the type on the options default, so numeric members
                // must appear as JSON numbers rather than quoted strings.
                jsonTypeInfo.NumberHandling = null;
            }

            // Set after either branch, as in the value-type creators, so every info this method
            // returns names this context as its resolver.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// Returns the four property descriptors of CompanionApprovedApp; array index order is the
        /// order the metadata-driven serializer uses.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] CompanionApprovedAppPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            // The array length must equal the number of info blocks filled in below (0 to 3); a
            // mismatch would leave a null slot or overflow the index.
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[4];

            // Maps AppName to the JSON name app_name. Because the context is case-insensitive,
            // "APP_NAME" also matches when reading, but "AppName" does not, since case folding
            // does not remove the underscore.
            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                // Flags for a public, non-virtual, settable property with no converter override,
                // no ignore condition and no extension-data role, so the options' string handling
                // applies.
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
                JsonPropertyName = "app_name"
            };
            // CreatePropertyInfo combines these values with the options, and the converter for
            // string is resolved from them because Converter is null.
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info0);
            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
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
                JsonPropertyName = "executable_path"
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info1);
            // ApprovedUntilUtc is nullable, so a JSON null or a null property value is valid here,
            // unlike ApprovedAtUtc below.
            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.DateTimeOffset?>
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
                JsonPropertyName = "approved_until_utc"
            };
            // Slot 2 holds the nullable date; its converter comes from the options for
            // DateTimeOffset?, matching the NullableDateTimeOffset info used when writing.
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.DateTimeOffset?>(options, info2);
            // ApprovedAtUtc is a non-nullable DateTimeOffset, so a JSON null for approved_at_utc
            // cannot be read into it.
            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.DateTimeOffset>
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
                JsonPropertyName = "approved_at_utc"
            };
            // Last of the four slots; all four positions are now filled, matching the array
            // length.
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.DateTimeOffset>(options, info3);
            // The returned array is what the object info keeps as its property list, used for
            // reading and for any write that does not use the handler below.
            return properties;
        }
        /// <summary>
        /// Direct write path for CompanionApprovedApp. It emits the four members in the same order
        /// and with the same JSON names as CompanionApprovedAppPropInit, so changing one without
        /// the other makes the two write paths disagree.
        /// </summary>
        private void CompanionApprovedAppSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::SolleTor.Monitor.Contracts.CompanionApprovedApp? value)
        {
            // A null instance becomes the JSON literal null instead of an empty object.
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            // From here the object is always written with all four members; none is skipped for
            // holding a null or default value.
            writer.WriteStartObject();
            // A null AppName is written as null for the app_name member, not as an empty string;
            // the same holds for executable_path on the next line.
            writer.WriteString(PropName_app_name, value.AppName);
            writer.WriteString(PropName_executable_path, value.ExecutablePath);
            // Only the name is written here because the nullable value goes through the serializer
            // on the next line rather than a writer overload.
            writer.WritePropertyName(PropName_approved_until_utc);
            // Serializing through the NullableDateTimeOffset info writes null when
            // ApprovedUntilUtc has no value and a date string otherwise, matching how slot 2 reads
            // it back.
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.ApprovedUntilUtc, NullableDateTimeOffset);
            // A non-nullable DateTimeOffset has a writer overload, which emits it as an ISO 8601
            // string without a trip through the serializer.
            writer.WriteString(PropName_approved_at_utc, value.ApprovedAtUtc);
            // Closes the object opened at WriteStartObject; a null value never reaches this point
            // because of the early return.
            writer.WriteEndObject();
        }
        /// <summary>
        /// Object metadata for CompanionControlResult, built on the same pattern as
        /// CompanionApprovedApp: parameterless creation, lazy properties and a direct write
        /// handler.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SolleTor.Monitor.Contracts.CompanionControlResult> Create_CompanionControlResult(global::System.Text.Json.JsonSerializerOptions options)
        {
            // Info supplied by TryGetTypeInfoForRuntimeCustomConverter replaces the object
            // description built inside this block.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::SolleTor.Monitor.Contracts.CompanionControlResult>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SolleTor.Monitor.Contracts.CompanionControlResult> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::SolleTor.Monitor.Contracts.CompanionControlResult> objectInfo = new()
                {
                    ObjectCreator = static() => new global::SolleTor.Monitor.Contracts.CompanionControlResult(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => CompanionControlResultPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    SerializeHandler = CompanionControlResultSerializeHandler
                };

                // CompanionControlResultPropInit runs only when the properties are first needed,
                // with the options captured when this info was created.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::SolleTor.Monitor.Contracts.CompanionControlResult>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// Describes the nine properties of CompanionControlResult with their snake_case JSON
        /// names, in index order 0 to 8.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] CompanionControlResultPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            // Nine slots, one per info block below; adding a member means enlarging this array and
            // filling the new index.
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[9];

            // TrackingKey maps to tracking_key; like every string member here, a null value is
            // written as JSON null rather than dropped, because IgnoreCondition is null.
            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SolleTor.Monitor.Contracts.CompanionControlResult),
                Converter = null,
                Getter = static obj => ((global::SolleTor.Monitor.Contracts.CompanionControlResult)obj).TrackingKey,
                Setter = static (obj, value) => ((global::SolleTor.Monitor.Contracts.CompanionControlResult)obj).TrackingKey = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "TrackingKey",
                JsonPropertyName = "tracking_key"
            };
            // Strings use the options' string converter because no per-property converter is set.
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info0);
            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SolleTor.Monitor.Contracts.CompanionControlResult),
                Converter = null,
                Getter = static obj => ((global::SolleTor.Monitor.Contracts.CompanionControlResult)obj).DisplayName,
                Setter = static (obj, value) => ((global::SolleTor.Monitor.Contracts.CompanionControlResult)obj).DisplayName = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "DisplayName",
                JsonPropertyName = "display_name"
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info1);
            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SolleTor.Monitor.Contracts.CompanionControlResult),
                Converter = null,
                Getter = static obj => ((global::SolleTor.Monitor.Contracts.CompanionControlResult)obj).Action,
                Setter = static (obj, value) => ((global::SolleTor.Monitor.Contracts.CompanionControlResult)obj).Action = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Action",
                JsonPropertyName = "action"
            };
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info2);
            // TargetedProcessCount is an int with NumberHandling null, so it must arrive as a JSON
            // number; a quoted "3" is rejected under the default options.
            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SolleTor.Monitor.Contracts.CompanionControlResult),
                Converter = null,
                Getter = static obj => ((global::SolleTor.Monitor.Contracts.CompanionControlResult)obj).TargetedProcessCount,
                Setter = static (obj, value) => ((global::SolleTor.Monitor.Contracts.CompanionControlResult)obj).TargetedProcessCount = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "TargetedProcessCount",
                JsonPropertyName = "targeted_process_count"
            };
            // Slot 3 is the targeted count, and slot 4 below holds the affected count.
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(options, info3);
            var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SolleTor.Monitor.Contracts.CompanionControlResult),
                Converter = null,
                Getter = static obj => ((global::SolleTor.Monitor.Contracts.CompanionControlResult)obj).AffectedProcessCount,
                Setter = static (obj, value) => ((global::SolleTor.Monitor.Contracts.CompanionControlResult)obj).AffectedProcessCount = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "AffectedProcessCount",
                JsonPropertyName = "affected_process_count"
            };
            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(options, info4);
            // Succeeded is a non-nullable bool, so a JSON null or a missing-value token here fails
            // to read rather than becoming false.
            var info5 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SolleTor.Monitor.Contracts.CompanionControlResult),
                Converter = null,
                Getter = static obj => ((global::SolleTor.Monitor.Contracts.CompanionControlResult)obj).Succeeded,
                Setter = static (obj, value) => ((global::SolleTor.Monitor.Contracts.CompanionControlResult)obj).Succeeded = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Succeeded",
                JsonPropertyName = "succeeded"
            };
            // Index 5 is Succeeded; the string members Message, Outcome and RequestId fill slots 6
            // to 8.
            properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, info5);
            var info6 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SolleTor.Monitor.Contracts.CompanionControlResult),
                Converter = null,
                Getter = static obj => ((global::SolleTor.Monitor.Contracts.CompanionControlResult)obj).Message,
                Setter = static (obj, value) => ((global::SolleTor.Monitor.Contracts.CompanionControlResult)obj).Message = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Message",
                JsonPropertyName = "message"
            };
            properties[6] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info6);
            // Outcome is a plain string, so the serializer accepts any text value for outcome
            // without checking it against a fixed set.
            var info7 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SolleTor.Monitor.Contracts.CompanionControlResult),
                Converter = null,
                Getter = static obj => ((global::SolleTor.Monitor.Contracts.CompanionControlResult)obj).Outcome,
                Setter = static (obj, value) => ((global::SolleTor.Monitor.Contracts.CompanionControlResult)obj).Outcome = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Outcome",
                JsonPropertyName = "outcome"
            };
            properties[7] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info7);
            // RequestId maps to request_id, and the case-insensitive option also lets "REQUEST_ID"
            // bind to it on read.
            var info8 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SolleTor.Monitor.Contracts.CompanionControlResult),
                Converter = null,
                Getter = static obj => ((global::SolleTor.Monitor.Contracts.CompanionControlResult)obj).RequestId,
                Setter = static (obj, value) => ((global::SolleTor.Monitor.Contracts.CompanionControlResult)obj).RequestId = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "RequestId",
                JsonPropertyName = "request_id"
            };
            // Fills the final index, so all nine slots are now set.
            properties[8] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info8);
            // The returned array becomes the property list of the CompanionControlResult info,
            // used for reading and for any write that does not go through
            // CompanionControlResultSerializeHandler.
            return properties;
        }
    }
}
#pragma warning restore CS0618 // Type or member is obsolete
