using Sirenix.OdinInspector;
using UnityEngine;

/// <summary>
/// Provides visual definitions for common UI components across the game.
/// Encapsulates colors, sprites, and design values for consistent styling.
/// </summary>
/// @ingroup UI
[CreateAssetMenu(fileName = "CommonVisualDefinition", menuName = "PC/VisualDefinitions/CommonVisualDefinition")]
public class PCUICommonVisualDefinition : SerializedScriptableObject
{
    public Color NegativeColor;
    public Color PositiveColor;
    public Color NeutralColor;
    public Color NormalColor;
    public Color WarningColor;

    public Sprite DefaultSaveScreenshot;
    public Vector2Int MapScreenshotSize;

    public Sprite CitizenIcon;
    public Sprite UpgradeIcon;
    public Sprite UnrestIcon;
    public Sprite RelationIcon;
    public Sprite LawIcon;
    public Sprite CriticalWarningIcon;
    public Sprite BuildingClosed;
    public Sprite BuildingOpen;
    public Sprite CitizenHealed;
    public Sprite CitizenInfected;
    public Sprite CrimeIcon;

    public float ShowHideAnimationSpeed = 1f;

    /// <summary>
    /// Retrieves the appropriate color based on the positivity flag.
    /// Returns the positive color if <c>positive</c> is true; otherwise, returns the negative color.
    /// </summary>
    /// <param name="positive">Indicates whether the mood is positive.</param>
    /// <returns>The <see cref="Color"/> representing the positivity state.</returns>
    public Color GetPositivityColor(bool positive) => positive ? PositiveColor : NegativeColor;

    public Color GetNeutralColor()
    {
        return NeutralColor;
    }
}
