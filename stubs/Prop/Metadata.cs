// Stand-in for the product's property system (Velletra.Comm.Prop): metadata, definition tables, transform and JSON helpers, message conversions.
using System.Collections.Generic;
using System.Text.Json.Nodes;
using Velletra.Base.Math;
using Velletra.Comm.Comm.LiveTypes;
using Velletra.Comm.Prop;
using Velletra.Comm.Prop.BoolProp;
using Velletra.Comm.Prop.ColorProp;
using Velletra.Comm.Prop.Gen;
using Velletra.Comm.Prop.JsonProp;
using Velletra.Comm.Prop.LinkProp;
using Velletra.Comm.Prop.ScalarProp;
using Velletra.Comm.Prop.StringProp;
using Velletra.Comm.Prop.TransformProp;
using Velletra.Comm.Prop.VectorProp;

namespace Velletra.Comm.Prop
{
    public abstract class PropertyMetadata
    {
        protected PropertyMetadata(string displayName)
        {
            DisplayName = displayName ?? "";
        }

        public string DisplayName { get; }
    }

    public static class WellKnownAssignmentIds
    {
        public const string ContentAssigned = "content";
        public const int ContentAssignedPriority = 10;
    }

    public static class PropertyDefs
    {
        public static readonly StringPropertyMetadata PropertyContext_Type_Meta = new StringPropertyMetadata("Type");
        public static readonly StringPropertyMetadata PropertyContext_ObjectType_Meta = new StringPropertyMetadata("Object Type");
        public static readonly StringPropertyMetadata PropertyContext_AssetType_Meta = new StringPropertyMetadata("Asset Type");
        public static readonly StringPropertyMetadata Objects_Name_Meta = new StringPropertyMetadata("Name");
        public static readonly StringPropertyMetadata Objects_LightType_Meta = new StringPropertyMetadata("Light Type");
        public static readonly StringPropertyMetadata Objects_ShadowMode_Meta = new StringPropertyMetadata("Shadow Mode");
        public static readonly StringPropertyMetadata Objects_AnimationPlaybackLoop_Meta = new StringPropertyMetadata("Playback Loop");
        public static readonly StringPropertyMetadata Objects_ContentId_Meta = new StringPropertyMetadata("Content Id");
        public static readonly StringPropertyMetadata Objects_Text_Meta = new StringPropertyMetadata("Text");
        public static readonly StringPropertyMetadata Assets_SourceUsage_Meta = new StringPropertyMetadata("Source Usage");
        public static readonly BooleanPropertyMetadata Objects_Visibility_Meta = new BooleanPropertyMetadata("Visible");
        public static readonly BooleanPropertyMetadata Objects_LightEnable_Meta = new BooleanPropertyMetadata("Light Enabled");
        public static readonly BooleanPropertyMetadata Objects_AnimationEnabledState_Meta = new BooleanPropertyMetadata("Animation Enabled");
        public static readonly ScalarPropertyMetadata Objects_SpotAngleOuterDegrees_Meta = new ScalarPropertyMetadata("Spot Angle Outer", 0, 180);
        public static readonly ScalarPropertyMetadata Objects_SpotAngleInnerDegrees_Meta = new ScalarPropertyMetadata("Spot Angle Inner", 0, 180);
        public static readonly ScalarPropertyMetadata Objects_LightIntensity_Meta = new ScalarPropertyMetadata("Intensity", 0, 100);
        public static readonly ScalarPropertyMetadata Objects_LightIndirectMultiplier_Meta = new ScalarPropertyMetadata("Indirect Multiplier", 0, 10);
        public static readonly ScalarPropertyMetadata Objects_LightRange_Meta = new ScalarPropertyMetadata("Range", 0, 1000);
        public static readonly ScalarPropertyMetadata Objects_ShadowStrength_Meta = new ScalarPropertyMetadata("Shadow Strength", 0, 1);
        public static readonly ScalarPropertyMetadata Objects_AnimationWeight_Meta = new ScalarPropertyMetadata("Animation Weight", 0, 1);
        public static readonly ScalarPropertyMetadata Objects_AnimationPlaybackTime_Meta = new ScalarPropertyMetadata("Playback Time", 0, 0);
        public static readonly ScalarPropertyMetadata Objects_PlaybackLength_Meta = new ScalarPropertyMetadata("Playback Length", 0, 0);
        public static readonly ColorPropertyMetadata Objects_LightColor_Meta = new ColorPropertyMetadata("Light Color");
        public static readonly TransformPropertyMetadata Objects_Transform_Meta = new TransformPropertyMetadata("Transform");
        public static readonly JsonPropertyMetadata Objects_Metadata_Meta = new JsonPropertyMetadata("Metadata");

        // Users live under /users: its own properties are the globals, each user a child group.
        public static readonly PropertyId UsersGlobals = new PropertyId("/users");

        public static PropertyId UserPropertyGroup(string connectionId) => UsersGlobals.Push(PropertyId.SanitizePropertyPathName(connectionId));

        public static PropertyId UserProperty(string connectionId, string propertyName) => UserPropertyGroup(connectionId).Push(propertyName);
    }

    public static class RoomPropertyDefs
    {
        public static readonly BooleanPropertyMetadata Room_Fog_Meta = new BooleanPropertyMetadata("Fog");
        public static readonly ColorPropertyMetadata Room_Fog_Color_Primary_Meta = new ColorPropertyMetadata("Fog Color");
        public static readonly ScalarPropertyMetadata Room_Fog_Density_Meta = new ScalarPropertyMetadata("Fog Density", 0, 1);
        public static readonly LinkPropertyMetadata Room_Skybox_Meta = new LinkPropertyMetadata("Skybox");
        public static readonly ScalarPropertyMetadata Room_SkyboxIntensity_Meta = new ScalarPropertyMetadata("Skybox Intensity", 0, 8);
        public static readonly ScalarPropertyMetadata Room_SkyboxRotation_Meta = new ScalarPropertyMetadata("Skybox Rotation", 0, 360);
        public static readonly ColorPropertyMetadata Room_SkyboxTint_Meta = new ColorPropertyMetadata("Skybox Tint");
        public static readonly StringPropertyMetadata Room_Name_Meta = new StringPropertyMetadata("Room Name");
    }

    public static class MaterialPropertyDefs
    {
        public static readonly StringPropertyMetadata Materials_Shader_Meta = new StringPropertyMetadata("Shader");
    }

    // Defines a material property for one shader parameter, the generator giving the default.
    public static class SdkShaderDefinitionHelpers
    {
        public static System.IDisposable DefineColor(PropertySetManager c, string id, IGenerator<Color4F> g, ColorPropertyMetadata m) => c.DefineColorProperty(id, g.Evaluate(), m);
        public static System.IDisposable DefineBoolean(PropertySetManager c, string id, IGenerator<bool> g, BooleanPropertyMetadata m) => c.DefineBooleanProperty(id, g.Evaluate(), m);
        public static System.IDisposable DefineVector(PropertySetManager c, string id, IGenerator<Float4> g, VectorPropertyMetadata m) => c.DefineVectorProperty(id, g.Evaluate(), m);
        public static System.IDisposable DefineTexture(PropertySetManager c, string id, IGenerator<PropertyId> g, LinkPropertyMetadata m) => c.DefineLinkProperty(id, g?.Evaluate() ?? PropertyId.Empty, m);
        public static System.IDisposable DefineUv(PropertySetManager c, string id, IGenerator<Float4> g, VectorPropertyMetadata m) => c.DefineVectorProperty(id, g.Evaluate(), m);
        public static System.IDisposable DefineScalar(PropertySetManager c, string id, IGenerator<double> g, ScalarPropertyMetadata m) => c.DefineScalarProperty(id, g.Evaluate(), m);
        public static System.IDisposable DefineKeyword(PropertySetManager c, string id, bool g, BooleanPropertyMetadata m) => c.DefineBooleanProperty(id, g, m);
        public static System.IDisposable DefineCustom(PropertySetManager c, string id, string g, StringPropertyMetadata m) => c.DefineStringProperty(id, g, m);
    }
}

namespace Velletra.Comm.Prop.ScalarProp
{
    // Min == Max means unbounded.
    public class ScalarPropertyMetadata : PropertyMetadata
    {
        public ScalarPropertyMetadata(string displayName, double min = 0, double max = 0) : base(displayName)
        {
            Min = min;
            Max = max;
        }

        public double Min { get; }
        public double Max { get; }

        public ScalarPropertyMetaPb ToPb() => new ScalarPropertyMetaPb { DisplayName = DisplayName, Min = Min, Max = Max };
    }
}

namespace Velletra.Comm.Prop.StringProp
{
    public class StringPropertyMetadata : PropertyMetadata
    {
        public StringPropertyMetadata(string displayName) : base(displayName) { }
        public StringPropertyMetaPb ToPb() => new StringPropertyMetaPb { DisplayName = DisplayName };
    }
}

namespace Velletra.Comm.Prop.LinkProp
{
    public class LinkPropertyMetadata : PropertyMetadata
    {
        public LinkPropertyMetadata(string displayName) : base(displayName) { }
        public LinkPropertyMetaPb ToPb() => new LinkPropertyMetaPb { DisplayName = DisplayName };
    }
}

namespace Velletra.Comm.Prop.BoolProp
{
    public class BooleanPropertyMetadata : PropertyMetadata
    {
        public BooleanPropertyMetadata(string displayName) : base(displayName) { }
        public BooleanPropertyMetaPb ToPb() => new BooleanPropertyMetaPb { DisplayName = DisplayName };
    }
}

namespace Velletra.Comm.Prop.VectorProp
{
    public class VectorPropertyMetadata : PropertyMetadata
    {
        public VectorPropertyMetadata(string displayName) : base(displayName) { }
        public VectorPropertyMetaPb ToPb() => new VectorPropertyMetaPb { DisplayName = DisplayName };
    }

    public static class VectorPbExtensions
    {
        public static Float4Pb ToPb(this Float4 v) => new Float4Pb { X = v.X, Y = v.Y, Z = v.Z, W = v.W };
    }
}

namespace Velletra.Comm.Prop.ColorProp
{
    public class ColorPropertyMetadata : PropertyMetadata
    {
        public ColorPropertyMetadata(string displayName) : base(displayName) { }
        public ColorPropertyMetaPb ToPb() => new ColorPropertyMetaPb { DisplayName = DisplayName };
    }

    public static class ColorPbExtensions
    {
        public static Color4FPb ToPb(this Color4F c) => new Color4FPb { R = c.R, G = c.G, B = c.B, A = c.A };
    }
}

namespace Velletra.Comm.Prop.JsonProp
{
    public class JsonPropertyMetadata : PropertyMetadata
    {
        public JsonPropertyMetadata(string displayName) : base(displayName) { }
        public JsonPropertyMetaPb ToPb() => new JsonPropertyMetaPb { DisplayName = DisplayName };
    }
}

namespace Velletra.Comm.Prop.Meta
{
    public static class JsonObjectHelpers
    {
        // Merges both metadata maps into one JSON object of strings; the second wins on equal keys.
        public static JsonObject MetadatasToJsonObject<TA, TB>(IEnumerable<KeyValuePair<string, TA>> holoMetadata, IEnumerable<KeyValuePair<string, TB>> metadata)
        {
            var json = new JsonObject();
            foreach (var kvp in holoMetadata ?? new KeyValuePair<string, TA>[0])
                json[kvp.Key] = kvp.Value?.ToString();
            foreach (var kvp in metadata ?? new KeyValuePair<string, TB>[0])
                json[kvp.Key] = kvp.Value?.ToString();
            return json;
        }
    }
}

namespace Velletra.Comm.Prop.TransformProp
{
    public class TransformPropertyMetadata : PropertyMetadata
    {
        public TransformPropertyMetadata(string displayName) : base(displayName) { }
        public TransformPropertyMetaPb ToPb() => new TransformPropertyMetaPb { DisplayName = DisplayName };
    }

    // Scale, rotation as Euler angles in degrees, translation; identity by default.
    public class TransformDataSRT
    {
        public Float3 translation;
        public Float3 euler;
        public Float3 scale = new Float3(1, 1, 1);
    }

    public class TransformComplete
    {
        public TransformDataSRT startData = new TransformDataSRT();
    }

    public static class TransformSetGeneratorTranslator
    {
        public static IGenerator<TransformComplete> ToConstGenerator(TransformComplete value) => new ConstGenerator<TransformComplete>(value);

        // Null when the generator yields no transform.
        public static TransformPropertyValuePb ToPb(IGenerator<TransformComplete> generator)
        {
            var value = generator?.Evaluate();
            if (value == null)
                return null;
            var d = value.startData ?? new TransformDataSRT();
            return new TransformPropertyValuePb { Translation = ToPb(d.translation), Euler = ToPb(d.euler), Scale = ToPb(d.scale) };
        }

        internal static TransformComplete FromPb(TransformPropertyValuePb pb) => new TransformComplete
        {
            startData = new TransformDataSRT
            {
                translation = FromPb(pb.Translation, 0),
                euler = FromPb(pb.Euler, 0),
                scale = FromPb(pb.Scale, 1)
            }
        };

        private static Float3Pb ToPb(Float3 v) => new Float3Pb { X = v.X, Y = v.Y, Z = v.Z };

        private static Float3 FromPb(Float3Pb pb, float missing) => pb == null ? new Float3(missing, missing, missing) : new Float3(pb.X, pb.Y, pb.Z);
    }
}

namespace Velletra.Comm.Comm.Converter
{
    public static class PropertyPbConverters
    {
        public static ScalarPropertyMetadata FromPb(this ScalarPropertyMetaPb pb) => new ScalarPropertyMetadata(pb.DisplayName, pb.Min, pb.Max);
        public static StringPropertyMetadata FromPb(this StringPropertyMetaPb pb) => new StringPropertyMetadata(pb.DisplayName);
        public static LinkPropertyMetadata FromPb(this LinkPropertyMetaPb pb) => new LinkPropertyMetadata(pb.DisplayName);
        public static BooleanPropertyMetadata FromPb(this BooleanPropertyMetaPb pb) => new BooleanPropertyMetadata(pb.DisplayName);
        public static VectorPropertyMetadata FromPb(this VectorPropertyMetaPb pb) => new VectorPropertyMetadata(pb.DisplayName);
        public static ColorPropertyMetadata FromPb(this ColorPropertyMetaPb pb) => new ColorPropertyMetadata(pb.DisplayName);
        public static TransformPropertyMetadata FromPb(this TransformPropertyMetaPb pb) => new TransformPropertyMetadata(pb.DisplayName);
        public static JsonPropertyMetadata FromPb(this JsonPropertyMetaPb pb) => new JsonPropertyMetadata(pb.DisplayName);

        // The generator for a message value: IGenerator<double/string/PropertyId/bool/Float4/Color4F/
        // TransformComplete/JsonObject> by value kind; null for an empty value.
        public static object ToGenerator(this AnyPropertyValue value) => GeneratorFactorySet.Builtin.Create(value);
    }
}
