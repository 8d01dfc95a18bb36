// Stand-in for the product's property system (Velletra.Comm.Prop): value generators and their factories.
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using Velletra.Base.Math;
using Velletra.Comm.Comm.LiveTypes;
using Velletra.Comm.Prop;
using Velletra.Comm.Prop.BoolProp;
using Velletra.Comm.Prop.ColorProp;
using Velletra.Comm.Prop.ScalarProp;
using Velletra.Comm.Prop.StringProp;
using Velletra.Comm.Prop.TransformProp;
using Velletra.Comm.Prop.VectorProp;
using Kind = Velletra.Comm.Comm.LiveTypes.AnyPropertyValue.ValueKindOneofCase;

namespace Velletra.Comm.Prop.Gen
{
    // Produces a property's value when the property is evaluated.
    public interface IGenerator<out T>
    {
        T Evaluate();
    }

    public class ConstGenerator<T> : IGenerator<T>
    {
        public ConstGenerator(T value)
        {
            Value = value;
        }

        public T Value { get; }

        public T Evaluate() => Value;
    }

    // Factories that turn a message value into a generator, one per value kind.
    public class GeneratorFactorySet
    {
        internal static readonly GeneratorFactorySet Builtin = CreateBuiltin();

        private readonly Dictionary<Kind, Func<AnyPropertyValue, object>> factories = new Dictionary<Kind, Func<AnyPropertyValue, object>>();

        private static GeneratorFactorySet CreateBuiltin()
        {
            var set = new GeneratorFactorySet();
            set.InitializeSystemGeneratorFactories();
            return set;
        }

        public void InitializeSystemGeneratorFactories()
        {
            factories[Kind.Scalar] = v => new ScalarGeneratorConst(v.Scalar.Constant);
            factories[Kind.String] = v => new StringGeneratorConst(v.String.Constant);
            factories[Kind.Link] = v => v.Link.Constant == null ? (object)new ConstGenerator<PropertyId>(null) : new PropertyId(v.Link.Constant.Path);
            factories[Kind.Bool] = v => new BooleanGeneratorConst(v.Bool.Constant);
            factories[Kind.Vector] = v => new VectorGeneratorConst(FromPb(v.Vector.Constant));
            factories[Kind.Color] = v => new ColorGeneratorConst(FromPb(v.Color.Constant));
            factories[Kind.Transform] = v => TransformSetGeneratorTranslator.ToConstGenerator(TransformSetGeneratorTranslator.FromPb(v.Transform));
            factories[Kind.Json] = v => new ConstGenerator<JsonObject>(JsonNode.Parse(string.IsNullOrEmpty(v.Json.ConstantJson) ? "{}" : v.Json.ConstantJson) as JsonObject);
        }

        internal object Create(AnyPropertyValue value) =>
            value != null && factories.TryGetValue(value.ValueKindCase, out var f) ? f(value) : null;

        private static Float4 FromPb(Float4Pb pb) => pb == null ? default : new Float4 { X = pb.X, Y = pb.Y, Z = pb.Z, W = pb.W };

        private static Color4F FromPb(Color4FPb pb) => pb == null ? default : new Color4F(pb.R, pb.G, pb.B, pb.A);
    }
}

namespace Velletra.Comm.Prop.StringProp
{
    public class StringGeneratorConst : Velletra.Comm.Prop.Gen.ConstGenerator<string>
    {
        public StringGeneratorConst(string value) : base(value) { }
    }
}

namespace Velletra.Comm.Prop.BoolProp
{
    public class BooleanGeneratorConst : Velletra.Comm.Prop.Gen.ConstGenerator<bool>
    {
        public BooleanGeneratorConst(bool value) : base(value) { }
    }
}

namespace Velletra.Comm.Prop.ColorProp
{
    public class ColorGeneratorConst : Velletra.Comm.Prop.Gen.ConstGenerator<Color4F>
    {
        public ColorGeneratorConst(Color4F value) : base(value) { }
    }
}

namespace Velletra.Comm.Prop.VectorProp
{
    public class VectorGeneratorConst : Velletra.Comm.Prop.Gen.ConstGenerator<Float4>
    {
        public VectorGeneratorConst(Float4 value) : base(value) { }
    }
}

namespace Velletra.Comm.Prop.ScalarProp
{
    public class ScalarGeneratorConst : Velletra.Comm.Prop.Gen.ConstGenerator<double>
    {
        public ScalarGeneratorConst(double value) : base(value) { }
    }

    // Playback position: start + speed * seconds since creation while playing, else start.
    public class ScalarGeneratorPlaybackBasic : Velletra.Comm.Prop.Gen.IGenerator<double>
    {
        private readonly bool playing;
        private readonly double start;
        private readonly double speed;
        private readonly DateTime created = DateTime.UtcNow;

        public ScalarGeneratorPlaybackBasic(bool playing, double start, double speed)
        {
            this.playing = playing;
            this.start = start;
            this.speed = speed;
        }

        public double Evaluate() => playing ? start + speed * (DateTime.UtcNow - created).TotalSeconds : start;
    }
}
