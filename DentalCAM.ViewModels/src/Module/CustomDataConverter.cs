using static DentalCAM.ViewModels.Module.Material;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using System;
using System.Collections.Generic;

namespace DentalCAM.ViewModels.Module
{

    /// <summary>
    /// Reads Material.DataContainer from a JSON object with the properties "BlockSizes" and
    /// "Materials", in any case ("blockSizes" and "materials" as the copy panel writes them).
    /// </summary>
    public class CustomDataConverter : JsonConverter
    {
        /// <summary>
        /// To ensure CanConvert is the only condition for this converter to be true.
        /// </summary>
        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(Material.DataContainer);
        }
        /// <summary>
        /// Convert JSON tokens to the type found in BlockMaterials to ensure any mismatches are resolved by deserializing.
        /// </summary>
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            DataContainer dataContainer = new DataContainer();
            JObject json = JObject.Load(reader);

            // A missing property leaves the corresponding field at the DataContainer default
            // instead of failing.
            JToken blockSizes = json.GetValue("BlockSizes", StringComparison.OrdinalIgnoreCase);
            if (blockSizes != null)
            {
                // JToken isn't same as List this will convert the token.
                dataContainer.blockSizes = blockSizes.ToObject<List<BlockSizes>>(serializer);
            }

            JToken materialData = json.GetValue("Materials", StringComparison.OrdinalIgnoreCase);
            if (materialData != null)
            {
                // JToken isn't same as Array this will convert the token.
                dataContainer.materials = materialData.ToObject<NewMaterialData[]>(serializer);
            }

            return dataContainer;
        }
        /// <summary>
        /// Writes the block sizes and materials back to JSON.
        /// </summary>
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            DataContainer dataContainer = (DataContainer)value;

            writer.WriteStartObject();
            // The property names are written in lower camel case; ReadJson reads either case.
            writer.WritePropertyName("blockSizes");
            serializer.Serialize(writer, dataContainer.blockSizes);
            writer.WritePropertyName("materials");
            serializer.Serialize(writer, dataContainer.materials);
            writer.WriteEndObject();
        }
    }
}
