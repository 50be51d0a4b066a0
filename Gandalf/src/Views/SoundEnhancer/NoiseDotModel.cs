using Newtonsoft.Json;
using Gandalf.Views.SoundEnhancer;

namespace Gandalf.Views.SoundEnhancer
{
    /// <summary>
    /// JSON-mapped parameter sets for the sound enhancer visuals: dot settings, a noise field, wind
    /// waves, speech arcs and INRModel. JsonProperty binds each property to its key, and JsonIgnore
    /// members are runtime state left out of serialization. NoiseModel and INRModel use the same
    /// layout keys and both route Value to their DotModel's AlivePoint. Each effect class derives
    /// from ISEModel, and the "new" on Value hides a member of that base.
    /// </summary>
    public class NoiseDotModel
    {
        /// <summary>
        /// Runtime-only value that NoiseModel.Value and INRModel.Value read and write.
        /// </summary>
        [JsonIgnore]
        public float AlivePoint { set; get; }

        [JsonProperty("damp")]
        public bool Damp { get; set; }

        [JsonProperty("radius")]
        public float Radius { get; set; }

        [JsonProperty("radiusrandom")]
        public float RadiusRandom { get; set; }

        [JsonProperty("startradius")]
        public float StartRadius { get; set; }

        [JsonProperty("endradius")]
        public float EndRadius { get; set; }

        /// <summary>
        /// An int, unlike the other numeric dot settings, which are floats.
        /// </summary>
        [JsonProperty("echo")]
        public int Echo { get; set; }

        [JsonProperty("time")]
        public float Time { get; set; }

        /// <summary>
        /// Ignored by JSON, so it keeps its default unless code sets it.
        /// </summary>
        [JsonIgnore]
        public float Factor { get; set; }
    }

    /// <summary>
    /// Same keys as INRModel, plus runtime-only HasAutomatic and ValueCount.
    /// </summary>
    public class NoiseModel:ISEModel
    {
        [JsonProperty("spacingh")]
        public float SpacingHorizontal { get; set; }
        [JsonProperty("spacingv")]
        public float SpacingVertical { get; set; }

        [JsonProperty("randomh")]
        public float RandomHorizontal { get; set; }
        [JsonProperty("randomv")]
        public float RandomVertical { get; set; }

        [JsonProperty("cx")]
        public float CenterX { get; set; }
        [JsonProperty("cy")]
        public float CenterY { get; set; }
        /// <summary>
        /// The "dots" key maps to a single NoiseDotModel object, not a collection.
        /// </summary>
        [JsonProperty("dots")]
        public NoiseDotModel DotModel { get; set; }

        [JsonIgnore]
        public bool HasAutomatic { set; get; }

        /// <summary>
        /// Goes through DotModel, so reading or writing it throws NullReferenceException when no
        /// "dots" object was loaded.
        /// </summary>
        public new float Value
        {
            get { return DotModel.AlivePoint; }
            set { DotModel.AlivePoint = value; }
        }
        [JsonIgnore]
        public int ValueCount{ get; set; }

    }

    public class WindModel:ISEModel
    {
        [JsonProperty("strokeWidth")]
        public float StrokeWidth { get; set; }

        [JsonProperty("strokeAlpha")]
        public float StrokeAlpha { get; set; }

        [JsonProperty("scale")]
        public float Scale { get; set; }

        [JsonProperty("rotation")]
        public float Rotation { get; set; }

        [JsonProperty("translateX")]
        public float TranslateX { get; set; }

        [JsonProperty("translateY")]
        public float TranslateY { get; set; }

        /// <summary>
        /// Maps the "amplitude" key.
        /// </summary>
        [JsonProperty("amplitude")]
        public float Amplidute { get; set; }

        [JsonProperty("wave_horizontal")]
        public float WaveHorizontal { get; set; }

        [JsonProperty("wave_vertical")]
        public float WaveVertical { get; set; }

        [JsonProperty("wave_translate_count")]
        public float WaveTranslateCount { get; set; }

        [JsonProperty("translation_effect")]
        public float TranslationEffect { get; set; }

        [JsonProperty("time")]
        public float Time { get; set; }

        /// <summary>
        /// Plain runtime store, not tied to any dot model.
        /// </summary>
        [JsonIgnore]
        public float Value { get; set; }
    }

    /// <summary>
    /// Describes the speech visual through radii, an angle range, alphas and stroke widths for the
    /// body and edge.
    /// </summary>
    public class SpeechModel:ISEModel
    {
        [JsonProperty("innerradius")]
        public float InnerRadius { get; set; }

        [JsonProperty("outerradius")]
        public float OuterRadius { get; set; }


        [JsonProperty("minangle")]
        public float MinAngle { get; set; }

        [JsonProperty("maxangle")]
        public float MaxAngle { get; set; }

        [JsonProperty("time")]
        public float Time { get; set; }


        [JsonProperty("backgroundalpha")]
        public float BackgroundAlpha { get; set; }

        [JsonProperty("foregroundalpha")]
        public float ForegroundAlpha { get; set; }

        [JsonProperty("radius")]
        public float Radius { get; set; }
        [JsonProperty("centerY")]
        public float CenterY { get; set; }
        [JsonProperty("strokewidth")]
        public float StrokeWidth { get; set; }
        [JsonProperty("strokealpha")]
        public float StrokeAlpha { get; set; }
        [JsonProperty("strokeEdgeWidth")]
        public float StrokeEdgeWidth { get; set; }
        [JsonProperty("strokeEdgeAlpha")]
        public float StrokeEdgeAlpha { get; set; }

        [JsonProperty("soundcenter")]
        public float SoundCenter { get; set; }

        /// <summary>
        /// Hides the base Value with its own ignored store, unlike the dot-backed Value in
        /// NoiseModel.
        /// </summary>
        [JsonIgnore]
        public new float Value { get; set; }

        [JsonIgnore]
        public bool HasAutomatic { set; get; }

    }

    /// <summary>
    /// Same layout keys as NoiseModel, but without HasAutomatic or ValueCount.
    /// </summary>
    public class INRModel:ISEModel
    {
        [JsonProperty("spacingh")]
        public float SpacingHorizontal { get; set; }
        [JsonProperty("spacingv")]
        public float SpacingVertical { get; set; }

        [JsonProperty("randomh")]
        public float RandomHorizontal { get; set; }
        [JsonProperty("randomv")]
        public float RandomVertical { get; set; }

        [JsonProperty("cx")]
        public float CenterX { get; set; }
        [JsonProperty("cy")]
        public float CenterY { get; set; }
        [JsonProperty("dots")]
        public NoiseDotModel DotModel { get; set; }

        /// <summary>
        /// Like NoiseModel, delegates to DotModel.AlivePoint and needs DotModel to be non-null.
        /// </summary>
        public new float Value
        {
            get { return DotModel.AlivePoint; }
            set { DotModel.AlivePoint = value; }
        }
    }


}
