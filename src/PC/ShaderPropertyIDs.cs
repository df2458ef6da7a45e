/*
 * Caches integer IDs for shader properties and holds shader keyword strings, so material and
 * shader code can set values by ID instead of by name. Most IDs come from GetPropertyID, which
 * prepends an underscore to the field's own name taken through nameof, so renaming a field changes
 * which property it points to. A few IDs use explicit names, and ShaderIsShaderGraphLit classifies
 * a shader by its name.
 */
using UnityEngine;

namespace PC
{
    public static class ShaderPropertyIDs
    {
        /// <summary>
        /// Being const, the prefix is available while the static readonly fields below initialize
        /// in textual order; changing it shifts every ID built through GetPropertyID.
        /// </summary>
        private const string Prefix = "_";
        
        /// <summary>
        /// Shader.PropertyToID returns the same int for the same name throughout a run, so these
        /// cached IDs match IDs requested elsewhere by the same name.
        /// </summary>
        private static int GetPropertyID(string propertyName)
        {
            return Shader.PropertyToID(Prefix + propertyName);
        }
        
        /// <summary>
        /// Keywords are kept as full strings rather than IDs and carry their own underscore where
        /// they have one; HAS_SHORELINE_MAP_ON_KEYWORD has none.
        /// </summary>
        public static readonly string ALPHATEST_ON_KEYWORD = "_ALPHATEST_ON";
        public static readonly string ALPHATEST_OFF_KEYWORD = "_ALPHATEST_OFF";
        public static readonly string EMISSION_KEYWORD = "_EMISSION";
        public static readonly string HAS_SHORELINE_MAP_ON_KEYWORD = "HAS_SHORELINE_MAP_ON";
        public static readonly string DISABLE_SSR_TRANSPARENT = "_DISABLE_SSR_TRANSPARENT";
        
        /// <summary>
        /// nameof(AlphaToMask) yields "AlphaToMask", so this is the ID of "_AlphaToMask"; the same
        /// rule holds for each field built with nameof below.
        /// </summary>
        public static readonly int AlphaToMask = GetPropertyID(nameof(AlphaToMask));
        public static readonly int AlphaCutoffEnable = GetPropertyID(nameof(AlphaCutoffEnable));
        public static readonly int DitherFadingEnabled = GetPropertyID(nameof(DitherFadingEnabled));        
        public static readonly int DitherFadeCloseToCameraEnabled = GetPropertyID(nameof(DitherFadeCloseToCameraEnabled));        
        public static readonly int AlphaToMaskInspectorValue = GetPropertyID(nameof(AlphaToMaskInspectorValue));
        public static readonly int UseShadowThreshold = GetPropertyID(nameof(UseShadowThreshold));
        public static readonly int SurfaceType = GetPropertyID(nameof(SurfaceType));
        public static readonly int RenderQueueType = GetPropertyID(nameof(RenderQueueType));
        public static readonly int AlphaSrcBlend = GetPropertyID(nameof(AlphaSrcBlend));
        public static readonly int HalfResolutionEnabled = GetPropertyID(nameof(HalfResolutionEnabled));

        /// <summary>
        /// These two pass explicit names, so the field name and the property differ: MainTexture is
        /// the ID of "_MainTex" and SecondaryTexture of "_SecondaryTex".
        /// </summary>
        public static readonly int MainTexture = GetPropertyID("MainTex");
        public static readonly int SecondaryTexture = GetPropertyID("SecondaryTex");
        /// <summary>
        /// Inside this class Color names this field rather than UnityEngine.Color; nameof gives
        /// "Color" either way, so the property is "_Color".
        /// </summary>
        public static readonly int Color = GetPropertyID(nameof(Color));
        public static readonly int BaseColor = GetPropertyID(nameof(BaseColor));
        public static readonly int BaseColorMap = GetPropertyID(nameof(BaseColorMap));
        /// <summary>
        /// Looked up by its full name exactly as written, bypassing the underscore prefix, so
        /// renaming this field has no effect on the property.
        /// </summary>
        public static readonly int Albedo = Shader.PropertyToID("Texture2D_1ace108a12ed4ad68604d0da69377518");
        public static readonly int UnlitColor = GetPropertyID(nameof(UnlitColor));
        public static readonly int Brightness = GetPropertyID(nameof(Brightness));
        public static readonly int EmissiveColor = GetPropertyID(nameof(EmissiveColor));
        public static readonly int EmissiveColorLDR = GetPropertyID(nameof(EmissiveColorLDR));
        public static readonly int EmissiveIntensity = GetPropertyID(nameof(EmissiveIntensity));
        public static readonly int UseEmissiveIntensity = GetPropertyID(nameof(UseEmissiveIntensity));
        public static readonly int AlbedoAffectEmissive = GetPropertyID(nameof(AlbedoAffectEmissive));
        /// <summary>
        /// Delta, TimeValue and UnscaledTime resolve to "_Delta", "_TimeValue" and "_UnscaledTime";
        /// Unity's own built-in time properties use different names.
        /// </summary>
        public static readonly int Delta = GetPropertyID(nameof(Delta));
        public static readonly int TimeValue = GetPropertyID(nameof(TimeValue));
        public static readonly int UnscaledTime = GetPropertyID(nameof(UnscaledTime));
        /// <summary>
        /// The grid-related IDs follow the same rule, so a shader must declare for example
        /// "_UnitsPerTile" and "_GridTexture" for these to match.
        /// </summary>
        public static readonly int UnitsPerTile = GetPropertyID(nameof(UnitsPerTile));
        public static readonly int TerrainSize = GetPropertyID(nameof(TerrainSize));
        public static readonly int GridTexture = GetPropertyID(nameof(GridTexture));
        public static readonly int GridPatternTexture = GetPropertyID(nameof(GridPatternTexture));
        public static readonly int ClusterModeOn = GetPropertyID(nameof(ClusterModeOn));
        public static readonly int ArchTestModeOn = GetPropertyID(nameof(ArchTestModeOn));
        public static readonly int WindVector = GetPropertyID(nameof(WindVector));
        public static readonly int CameraTargetPos = GetPropertyID(nameof(CameraTargetPos));
        public static readonly int CursorGroundPos = GetPropertyID(nameof(CursorGroundPos));
        public static readonly int FadeOutDistance = GetPropertyID(nameof(FadeOutDistance));
        public static readonly int FadeOutHeightAboveWater = GetPropertyID(nameof(FadeOutHeightAboveWater));
        public static readonly int FadeOutRangeAboveWater = GetPropertyID(nameof(FadeOutRangeAboveWater));
        public static readonly int CloudsScale = GetPropertyID(nameof(CloudsScale));
        public static readonly int SelectionTargetPos = GetPropertyID(nameof(SelectionTargetPos));
        /// <summary>
        /// The X and Y slot IDs are separate properties, so each is set on its own.
        /// </summary>
        public static readonly int SelectedObjectSlotsX = GetPropertyID(nameof(SelectedObjectSlotsX));
        public static readonly int SelectedObjectSlotsY = GetPropertyID(nameof(SelectedObjectSlotsY));
        public static readonly int SelectedObjectRangeRadius = GetPropertyID(nameof(SelectedObjectRangeRadius));
        public static readonly int ShowGridUnderCursor = GetPropertyID(nameof(ShowGridUnderCursor));
        public static readonly int HighlightTargetPos = GetPropertyID(nameof(HighlightTargetPos));
        public static readonly int HighlightedObjectSlotsX = GetPropertyID(nameof(HighlightedObjectSlotsX));
        public static readonly int HighlightedObjectSlotsY = GetPropertyID(nameof(HighlightedObjectSlotsY));
        /// <summary>
        /// Array properties and their count properties are separate IDs; setting an array does not
        /// set its count.
        /// </summary>
        public static readonly int LinesColorArray = GetPropertyID(nameof(LinesColorArray));
        public static readonly int LinesArray = GetPropertyID(nameof(LinesArray));
        public static readonly int LinesCount = GetPropertyID(nameof(LinesCount));
        public static readonly int RangesArray = GetPropertyID(nameof(RangesArray));
        public static readonly int RangesCount = GetPropertyID(nameof(RangesCount));
        public static readonly int CursorPos = GetPropertyID(nameof(CursorPos));
        public static readonly int LineEndPos = GetPropertyID(nameof(LineEndPos));
        public static readonly int LineStartPos = GetPropertyID(nameof(LineStartPos));
        public static readonly int LineColor = GetPropertyID(nameof(LineColor));
        public static readonly int MapOffset = GetPropertyID(nameof(MapOffset));
        public static readonly int WorldArea = GetPropertyID(nameof(WorldArea));
        public static readonly int DeconstructionModeEnabled = GetPropertyID(nameof(DeconstructionModeEnabled));
        public static readonly int HighlightPosition = GetPropertyID(nameof(HighlightPosition));
        public static readonly int SelectionPosition = GetPropertyID(nameof(SelectionPosition));
        public static readonly int PathsMapTexture = GetPropertyID(nameof(PathsMapTexture));
        /// <summary>
        /// Water-level IDs resolve to "_WaterLevel", "_DeepWaterLevel" and so on; HasShorelineMap
        /// is a property ID, distinct from the HAS_SHORELINE_MAP_ON keyword string above.
        /// </summary>
        public static readonly int WaterLevel = GetPropertyID(nameof(WaterLevel));
        public static readonly int ShorelineMap = GetPropertyID(nameof(ShorelineMap));
        public static readonly int DeepWaterLevel = GetPropertyID(nameof(DeepWaterLevel));
        public static readonly int VisibilityDepth = GetPropertyID(nameof(VisibilityDepth));
        public static readonly int MinimumGridLevel = GetPropertyID(nameof(MinimumGridLevel));
        public static readonly int ShorelineMapTilingOffset = GetPropertyID(nameof(ShorelineMapTilingOffset));
        public static readonly int ShallowVisibilityGainUp = GetPropertyID(nameof(ShallowVisibilityGainUp));
        public static readonly int HasShorelineMap = GetPropertyID(nameof(HasShorelineMap));
        /// <summary>
        /// FogOfWarTexture and FogOfWarMapTexture are different properties, "_FogOfWarTexture" and
        /// "_FogOfWarMapTexture".
        /// </summary>
        public static readonly int FogOfWarTexture = GetPropertyID(nameof(FogOfWarTexture));
        public static readonly int Samples = GetPropertyID(nameof(Samples));
        public static readonly int AnimationSpeedMultiplier = GetPropertyID(nameof(AnimationSpeedMultiplier));
        public static readonly int Threshold = GetPropertyID(nameof(Threshold));
        public static readonly int Multiplier = GetPropertyID(nameof(Multiplier));
        public static readonly int CloudsShadowOpacity = GetPropertyID(nameof(CloudsShadowOpacity));
        public static readonly int SpecularOpacity = GetPropertyID(nameof(SpecularOpacity));
        public static readonly int SpecularStrength = GetPropertyID(nameof(SpecularStrength));
        public static readonly int FogOfWarMapTexture = GetPropertyID(nameof(FogOfWarMapTexture));
        public static readonly int FogOfWarMapTextureOffset = GetPropertyID(nameof(FogOfWarMapTextureOffset));
        public static readonly int FogOfWarColor = GetPropertyID(nameof(FogOfWarColor));
        /// <summary>
        /// The cubemap IDs come in current and next pairs, each pair member a property of its own,
        /// alongside "_TransitionProgress".
        /// </summary>
        public static readonly int RotationCurrentCubemap = GetPropertyID(nameof(RotationCurrentCubemap));
        public static readonly int RotationNextCubemap = GetPropertyID(nameof(RotationNextCubemap));
        public static readonly int ScrollDirection = GetPropertyID(nameof(ScrollDirection));
        public static readonly int Exposure = GetPropertyID(nameof(Exposure));
        public static readonly int CurrentCubemap = GetPropertyID(nameof(CurrentCubemap));
        public static readonly int NextCubemap = GetPropertyID(nameof(NextCubemap));
        public static readonly int TransitionProgress = GetPropertyID(nameof(TransitionProgress));
        public static readonly int TransparentSortPriority = GetPropertyID(nameof(TransparentSortPriority));
        public static readonly int Blur = GetPropertyID(nameof(Blur));
        /// <summary>
        /// Inside this class Range names this field, so nameof gives "Range" and the property is
        /// "_Range".
        /// </summary>
        public static readonly int Range = GetPropertyID(nameof(Range));
        public static readonly int SegmentsCount = GetPropertyID(nameof(SegmentsCount));
        public static readonly int Segments = GetPropertyID(nameof(Segments));
        /// <summary>
        /// Color-set and outline-set arrays each have their own count property, following the same
        /// underscore rule.
        /// </summary>
        public static readonly int ColorSetsArray = GetPropertyID(nameof(ColorSetsArray));
        public static readonly int ColorSetsCount = GetPropertyID(nameof(ColorSetsCount));
        public static readonly int OutlineSetsArray = GetPropertyID(nameof(OutlineSetsArray));
        public static readonly int OutlineSetsCount = GetPropertyID(nameof(OutlineSetsCount));
        
        /// <summary>
        /// The shader must not be null. Example: "Shader Graphs/Lit_Rock" returns true, while
        /// "Shader Graphs/Unlit_Rock" returns false because Contains is case-sensitive and finds
        /// only "lit_".
        /// </summary>
        public static bool ShaderIsShaderGraphLit(Shader shader)
        {
            var shaderName = shader.name;
            return shaderName.StartsWith("Shader Graphs/") && shaderName.Contains("Lit_");
        }
    }
}
