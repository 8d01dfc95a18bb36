// Stand-in for the product's shader catalogue (Velletra.Comm.Prop shader descriptions): a one-shader table of material property keywords with defaults and metadata.
using System.Collections.Generic;
using Velletra.Base.Math;
using Velletra.Comm.Prop.BoolProp;
using Velletra.Comm.Prop.ColorProp;
using Velletra.Comm.Prop.Gen;
using Velletra.Comm.Prop.LinkProp;
using Velletra.Comm.Prop.ScalarProp;
using Velletra.Comm.Prop.StringProp;
using Velletra.Comm.Prop.VectorProp;

namespace Velletra.Comm.Prop
{
    /// <summary>One shader parameter: its keyword, default value and property metadata.</summary>
    public class ShaderPropAndKey<TDefault, TMeta>
    {
        public string PropKeyword;
        public TDefault DefaultValue;
        public TMeta Metadata;

        public ShaderPropAndKey(string keyword, TDefault defaultValue, TMeta metadata)
        {
            PropKeyword = keyword;
            DefaultValue = defaultValue;
            Metadata = metadata;
        }
    }

    public class ShaderDescription
    {
        public List<ShaderPropAndKey<IGenerator<Color4F>, ColorPropertyMetadata>> ColorPropAndShaderKeys = new List<ShaderPropAndKey<IGenerator<Color4F>, ColorPropertyMetadata>>();
        public List<ShaderPropAndKey<IGenerator<bool>, BooleanPropertyMetadata>> BooleanPropAndShaderKeys = new List<ShaderPropAndKey<IGenerator<bool>, BooleanPropertyMetadata>>();
        public List<ShaderPropAndKey<IGenerator<Float4>, VectorPropertyMetadata>> VectorPropAndShaderKeys = new List<ShaderPropAndKey<IGenerator<Float4>, VectorPropertyMetadata>>();
        public List<ShaderPropAndKey<IGenerator<PropertyId>, LinkPropertyMetadata>> TexturePropAndShaderKeys = new List<ShaderPropAndKey<IGenerator<PropertyId>, LinkPropertyMetadata>>();
        public List<ShaderPropAndKey<IGenerator<Float4>, VectorPropertyMetadata>> UvPropAndShaderKeys = new List<ShaderPropAndKey<IGenerator<Float4>, VectorPropertyMetadata>>();
        public List<ShaderPropAndKey<IGenerator<double>, ScalarPropertyMetadata>> ScalarPropAndShaderKeys = new List<ShaderPropAndKey<IGenerator<double>, ScalarPropertyMetadata>>();
        public List<ShaderPropAndKey<bool, BooleanPropertyMetadata>> KeywordPropAndShaderKeys = new List<ShaderPropAndKey<bool, BooleanPropertyMetadata>>();
        public List<ShaderPropAndKey<string, StringPropertyMetadata>> CustomPropAndShaderKeys = new List<ShaderPropAndKey<string, StringPropertyMetadata>>();
    }

    /// <summary>The known shaders by name; the table holds one, "Standard".</summary>
    public class ShaderDescriptions
    {
        public static ShaderDescriptions Instance { get; } = new ShaderDescriptions();

        private readonly Dictionary<string, ShaderDescription> shaders = new Dictionary<string, ShaderDescription>
        {
            ["Standard"] = new ShaderDescription
            {
                ColorPropAndShaderKeys =
                {
                    new("_Color", new ColorGeneratorConst(Color4F.White), new ColorPropertyMetadata("Albedo Color")),
                    new("_EmissionColor", new ColorGeneratorConst(Color4F.Black), new ColorPropertyMetadata("Emission Color")),
                },
                BooleanPropAndShaderKeys = { new("_AlphaClip", new BooleanGeneratorConst(false), new BooleanPropertyMetadata("Alpha Clip")) },
                VectorPropAndShaderKeys = { new("_DetailOffset", new VectorGeneratorConst(new Float4(0, 0, 0, 0)), new VectorPropertyMetadata("Detail Offset")) },
                TexturePropAndShaderKeys = { new("_MainTex", PropertyId.Empty, new LinkPropertyMetadata("Albedo Texture")) },
                UvPropAndShaderKeys = { new("_MainTex_ST", new VectorGeneratorConst(new Float4(1, 1, 0, 0)), new VectorPropertyMetadata("Albedo Tiling and Offset")) },
                ScalarPropAndShaderKeys =
                {
                    new("_Metallic", new ScalarGeneratorConst(0), new ScalarPropertyMetadata("Metallic", 0, 1)),
                    new("_Glossiness", new ScalarGeneratorConst(0.5), new ScalarPropertyMetadata("Smoothness", 0, 1)),
                },
                KeywordPropAndShaderKeys = { new("_EMISSION", false, new BooleanPropertyMetadata("Emission")) },
                CustomPropAndShaderKeys = { new("RenderType", "Opaque", new StringPropertyMetadata("Render Type")) },
            },
        };

        /// <summary>The shader's description, or null for an unknown shader.</summary>
        public ShaderDescription LookupShader(string shaderName) =>
            shaderName != null && shaders.TryGetValue(shaderName, out var d) ? d : null;
    }
}
