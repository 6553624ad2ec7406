namespace MotionStudio
{
    public class EffectInstance
    {
        public EffectType Type { get; set; }
        public bool Enabled { get; set; } = true;
        /// <summary>Primary color of the effect; starts from the catalog's default color.</summary>
        public string ColorHex { get; set; } = "#FFFFFFFF";
        /// <summary>Secondary color, for effects that use two colors; starts from the catalog's
        /// second color, or black when the catalog gives none.</summary>
        public string Color2Hex { get; set; } = "#FF000000";
        public Dictionary<string, AnimProp> Props { get; set; } = new();
        public double V(string name, double t) => Props.TryGetValue(name, out var p) ? p.ValueAt(t) : 0;
        public static EffectInstance Create(EffectType type)
        {
            var fx = new EffectInstance
            {
                Type = type,
                ColorHex = EffectCatalog.DefaultColor(type),
                Color2Hex = EffectCatalog.Info(type).Color2 ?? "#FF000000",
            };
            foreach (var pd in EffectCatalog.Params(type)) fx.Props[pd.Name] = new AnimProp { Base = pd.Default };
            return fx;
        }
    }
}
