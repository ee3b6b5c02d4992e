#pragma warning disable

namespace BelreLia.Core.Serialization
{
    internal partial class BelreLiaJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        private void DictionaryStringInt64SerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Generic.Dictionary<string, long> value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }
            
            writer.WriteStartObject();
            foreach (global::System.Collections.Generic.KeyValuePair<string, long> entry in value)
            {
                writer.WriteNumber(entry.Key, entry.Value);
            }
            writer.WriteEndObject();
        }

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<string, string>> DictionaryStringString
        {
            get => _DictionaryStringString ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<string, string>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.Dictionary<string, string>));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<string, string>> Create_DictionaryStringString(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.Dictionary<string, string>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<string, string>> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.Dictionary<string, string>> objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.Dictionary<string, string>>
                {
                    ObjectCreator = static () => new global::System.Collections.Generic.Dictionary<string, string>(),
                    SerializeHandler = DictionaryStringStringSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateDictionaryInfo<global::System.Collections.Generic.Dictionary<string, string>, string, string>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private void DictionaryStringStringSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Generic.Dictionary<string, string> value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }
            
            writer.WriteStartObject();
            foreach (global::System.Collections.Generic.KeyValuePair<string, string> entry in value)
            {
                writer.WriteString(entry.Key, entry.Value);
            }
            writer.WriteEndObject();
        }

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<double>> ListDouble
        {
            get => _ListDouble ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<double>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.List<double>));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<double>> Create_ListDouble(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.List<double>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<double>> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.List<double>> objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.List<double>>
                {
                    ObjectCreator = static () => new global::System.Collections.Generic.List<double>(),
                    SerializeHandler = ListDoubleSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateListInfo<global::System.Collections.Generic.List<double>, double>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private void ListDoubleSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Generic.List<double> value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }
            
            writer.WriteStartArray();
            for (int i = 0; i < value.Count; i++)
            {
                writer.WriteNumberValue(value[i]);
            }
            writer.WriteEndArray();
        }

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<BelreLia.Core.AppUpdate.AppReleaseItemDto>> ListAppReleaseItemDto
        {
            get => _ListAppReleaseItemDto ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<BelreLia.Core.AppUpdate.AppReleaseItemDto>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.List<BelreLia.Core.AppUpdate.AppReleaseItemDto>));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<BelreLia.Core.AppUpdate.AppReleaseItemDto>> Create_ListAppReleaseItemDto(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.List<BelreLia.Core.AppUpdate.AppReleaseItemDto>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<BelreLia.Core.AppUpdate.AppReleaseItemDto>> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.List<BelreLia.Core.AppUpdate.AppReleaseItemDto>> objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.List<BelreLia.Core.AppUpdate.AppReleaseItemDto>>
                {
                    ObjectCreator = static () => new global::System.Collections.Generic.List<BelreLia.Core.AppUpdate.AppReleaseItemDto>(),
                    SerializeHandler = ListAppReleaseItemDtoSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateListInfo<global::System.Collections.Generic.List<BelreLia.Core.AppUpdate.AppReleaseItemDto>, BelreLia.Core.AppUpdate.AppReleaseItemDto>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private void ListAppReleaseItemDtoSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Generic.List<BelreLia.Core.AppUpdate.AppReleaseItemDto> value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }
            
            writer.WriteStartArray();
            for (int i = 0; i < value.Count; i++)
            {
                AppReleaseItemDtoSerializeHandler(writer, value[i]);
            }
            writer.WriteEndArray();
        }

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<BelreLia.Core.Persistence.DataSourceDto>> ListDataSourceDto
        {
            get => _ListDataSourceDto ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<BelreLia.Core.Persistence.DataSourceDto>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.List<BelreLia.Core.Persistence.DataSourceDto>));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<BelreLia.Core.Persistence.DataSourceDto>> Create_ListDataSourceDto(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.List<BelreLia.Core.Persistence.DataSourceDto>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<BelreLia.Core.Persistence.DataSourceDto>> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.List<BelreLia.Core.Persistence.DataSourceDto>> objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.List<BelreLia.Core.Persistence.DataSourceDto>>
                {
                    ObjectCreator = static () => new global::System.Collections.Generic.List<BelreLia.Core.Persistence.DataSourceDto>(),
                    SerializeHandler = ListDataSourceDtoSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateListInfo<global::System.Collections.Generic.List<BelreLia.Core.Persistence.DataSourceDto>, BelreLia.Core.Persistence.DataSourceDto>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private void ListDataSourceDtoSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Generic.List<BelreLia.Core.Persistence.DataSourceDto> value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }
            
            writer.WriteStartArray();
            for (int i = 0; i < value.Count; i++)
            {
                DataSourceDtoSerializeHandler(writer, value[i]);
            }
            writer.WriteEndArray();
        }

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<BelreLia.Core.Persistence.DataSourceFieldDto>> ListDataSourceFieldDto
        {
            get => _ListDataSourceFieldDto ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<BelreLia.Core.Persistence.DataSourceFieldDto>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.List<BelreLia.Core.Persistence.DataSourceFieldDto>));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<BelreLia.Core.Persistence.DataSourceFieldDto>> Create_ListDataSourceFieldDto(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.List<BelreLia.Core.Persistence.DataSourceFieldDto>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<BelreLia.Core.Persistence.DataSourceFieldDto>> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.List<BelreLia.Core.Persistence.DataSourceFieldDto>> objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.List<BelreLia.Core.Persistence.DataSourceFieldDto>>
                {
                    ObjectCreator = static () => new global::System.Collections.Generic.List<BelreLia.Core.Persistence.DataSourceFieldDto>(),
                    SerializeHandler = ListDataSourceFieldDtoSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateListInfo<global::System.Collections.Generic.List<BelreLia.Core.Persistence.DataSourceFieldDto>, BelreLia.Core.Persistence.DataSourceFieldDto>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private void ListDataSourceFieldDtoSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Generic.List<BelreLia.Core.Persistence.DataSourceFieldDto> value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }
            
            writer.WriteStartArray();
            for (int i = 0; i < value.Count; i++)
            {
                DataSourceFieldDtoSerializeHandler(writer, value[i]);
            }
            writer.WriteEndArray();
        }

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<BelreLia.Core.Persistence.DocumentDto>> ListDocumentDto
        {
            get => _ListDocumentDto ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<BelreLia.Core.Persistence.DocumentDto>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.List<BelreLia.Core.Persistence.DocumentDto>));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<BelreLia.Core.Persistence.DocumentDto>> Create_ListDocumentDto(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.List<BelreLia.Core.Persistence.DocumentDto>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<BelreLia.Core.Persistence.DocumentDto>> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.List<BelreLia.Core.Persistence.DocumentDto>> objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.List<BelreLia.Core.Persistence.DocumentDto>>
                {
                    ObjectCreator = static () => new global::System.Collections.Generic.List<BelreLia.Core.Persistence.DocumentDto>(),
                    SerializeHandler = ListDocumentDtoSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateListInfo<global::System.Collections.Generic.List<BelreLia.Core.Persistence.DocumentDto>, BelreLia.Core.Persistence.DocumentDto>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private void ListDocumentDtoSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Generic.List<BelreLia.Core.Persistence.DocumentDto> value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }
            
            writer.WriteStartArray();
            for (int i = 0; i < value.Count; i++)
            {
                DocumentDtoSerializeHandler(writer, value[i]);
            }
            writer.WriteEndArray();
        }

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<BelreLia.Core.Persistence.ElementDto>> ListElementDto
        {
            get => _ListElementDto ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<BelreLia.Core.Persistence.ElementDto>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.List<BelreLia.Core.Persistence.ElementDto>));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<BelreLia.Core.Persistence.ElementDto>> Create_ListElementDto(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.List<BelreLia.Core.Persistence.ElementDto>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<BelreLia.Core.Persistence.ElementDto>> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.List<BelreLia.Core.Persistence.ElementDto>> objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.List<BelreLia.Core.Persistence.ElementDto>>
                {
                    ObjectCreator = static () => new global::System.Collections.Generic.List<BelreLia.Core.Persistence.ElementDto>(),
                    SerializeHandler = ListElementDtoSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateListInfo<global::System.Collections.Generic.List<BelreLia.Core.Persistence.ElementDto>, BelreLia.Core.Persistence.ElementDto>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private void ListElementDtoSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Generic.List<BelreLia.Core.Persistence.ElementDto> value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }
            
            writer.WriteStartArray();
            for (int i = 0; i < value.Count; i++)
            {
                ElementDtoSerializeHandler(writer, value[i]);
            }
            writer.WriteEndArray();
        }

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<BelreLia.Core.Persistence.GuideDto>> ListGuideDto
        {
            get => _ListGuideDto ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<BelreLia.Core.Persistence.GuideDto>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.List<BelreLia.Core.Persistence.GuideDto>));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<BelreLia.Core.Persistence.GuideDto>> Create_ListGuideDto(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.List<BelreLia.Core.Persistence.GuideDto>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<BelreLia.Core.Persistence.GuideDto>> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.List<BelreLia.Core.Persistence.GuideDto>> objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.List<BelreLia.Core.Persistence.GuideDto>>
                {
                    ObjectCreator = static () => new global::System.Collections.Generic.List<BelreLia.Core.Persistence.GuideDto>(),
                    SerializeHandler = ListGuideDtoSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateListInfo<global::System.Collections.Generic.List<BelreLia.Core.Persistence.GuideDto>, BelreLia.Core.Persistence.GuideDto>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private void ListGuideDtoSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Generic.List<BelreLia.Core.Persistence.GuideDto> value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }
            
            writer.WriteStartArray();
            for (int i = 0; i < value.Count; i++)
            {
                GuideDtoSerializeHandler(writer, value[i]);
            }
            writer.WriteEndArray();
        }

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<BelreLia.Core.Persistence.TableCellDto>> ListTableCellDto
        {
            get => _ListTableCellDto ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<BelreLia.Core.Persistence.TableCellDto>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.List<BelreLia.Core.Persistence.TableCellDto>));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<BelreLia.Core.Persistence.TableCellDto>> Create_ListTableCellDto(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.List<BelreLia.Core.Persistence.TableCellDto>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<BelreLia.Core.Persistence.TableCellDto>> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.List<BelreLia.Core.Persistence.TableCellDto>> objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.List<BelreLia.Core.Persistence.TableCellDto>>
                {
                    ObjectCreator = static () => new global::System.Collections.Generic.List<BelreLia.Core.Persistence.TableCellDto>(),
                    SerializeHandler = ListTableCellDtoSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateListInfo<global::System.Collections.Generic.List<BelreLia.Core.Persistence.TableCellDto>, BelreLia.Core.Persistence.TableCellDto>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private void ListTableCellDtoSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Generic.List<BelreLia.Core.Persistence.TableCellDto> value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }
            
            writer.WriteStartArray();
            for (int i = 0; i < value.Count; i++)
            {
                TableCellDtoSerializeHandler(writer, value[i]);
            }
            writer.WriteEndArray();
        }

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<BelreLia.Core.Persistence.TemplateDto>> ListTemplateDto
        {
            get => _ListTemplateDto ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<BelreLia.Core.Persistence.TemplateDto>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.List<BelreLia.Core.Persistence.TemplateDto>));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<BelreLia.Core.Persistence.TemplateDto>> Create_ListTemplateDto(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.List<BelreLia.Core.Persistence.TemplateDto>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<BelreLia.Core.Persistence.TemplateDto>> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.List<BelreLia.Core.Persistence.TemplateDto>> objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.List<BelreLia.Core.Persistence.TemplateDto>>
                {
                    ObjectCreator = static () => new global::System.Collections.Generic.List<BelreLia.Core.Persistence.TemplateDto>(),
                    SerializeHandler = ListTemplateDtoSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateListInfo<global::System.Collections.Generic.List<BelreLia.Core.Persistence.TemplateDto>, BelreLia.Core.Persistence.TemplateDto>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private void ListTemplateDtoSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Generic.List<BelreLia.Core.Persistence.TemplateDto> value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }
            
            writer.WriteStartArray();
            for (int i = 0; i < value.Count; i++)
            {
                TemplateDtoSerializeHandler(writer, value[i]);
            }
            writer.WriteEndArray();
        }

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<BelreLia.Core.Persistence.TextSpanDto>> ListTextSpanDto
        {
            get => _ListTextSpanDto ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<BelreLia.Core.Persistence.TextSpanDto>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.List<BelreLia.Core.Persistence.TextSpanDto>));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<BelreLia.Core.Persistence.TextSpanDto>> Create_ListTextSpanDto(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.List<BelreLia.Core.Persistence.TextSpanDto>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<BelreLia.Core.Persistence.TextSpanDto>> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.List<BelreLia.Core.Persistence.TextSpanDto>> objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.List<BelreLia.Core.Persistence.TextSpanDto>>
                {
                    ObjectCreator = static () => new global::System.Collections.Generic.List<BelreLia.Core.Persistence.TextSpanDto>(),
                    SerializeHandler = ListTextSpanDtoSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateListInfo<global::System.Collections.Generic.List<BelreLia.Core.Persistence.TextSpanDto>, BelreLia.Core.Persistence.TextSpanDto>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private void ListTextSpanDtoSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Generic.List<BelreLia.Core.Persistence.TextSpanDto> value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }
            
            writer.WriteStartArray();
            for (int i = 0; i < value.Count; i++)
            {
                TextSpanDtoSerializeHandler(writer, value[i]);
            }
            writer.WriteEndArray();
        }
    }
}
#pragma warning restore
