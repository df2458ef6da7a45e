/*
 * Links settings UI choices to storage. Speed settings are floats clamped to 0..1 and stored in
 * VMUserPrefsManager. Choice settings map an option index either to an I2 LocalizationManager
 * language or to an int in user prefs. Each setter raises ModifiedNonSerializedSettingsValue, and
 * any settings type a method does not handle is logged and otherwise ignored.
 */
using I2.Loc;
using PC.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using IXRANEX;

namespace PC.Settings
{
    [CreateAssetMenu(fileName = "PCSettingsManager", menuName = "PC/Settings/SettingsManager")]
    public class PCSettingsManager : VMSerializableScriptableObject
    {
        /// <summary>
        /// Not every type is handled by every method: LanguageCodes has options and a current index
        /// but no setter, and CameraSpeed and ZoomSpeed have no option list.
        /// </summary>
        public enum SettingsType { Language, CameraSpeed, UserSex, ZoomSpeed, ButtonColor, LanguageCodes }
        private const float DefaultValue = 0.5f;

        /// <summary>
        /// Prefix for the localization key of a language's display name; spaces in the I2 name
        /// become underscores, so "Brazilian Portuguese" looks up
        /// "PauseMenuView/SettingsLanguageName_Brazilian_Portuguese".
        /// </summary>
        private const string LanguagePrefix = "PauseMenuView/SettingsLanguageName_";

        public event Action<SettingsType> ModifiedNonSerializedSettingsValue;



        //Not serializable values
        //Id refers to the index of the option in the options list and the clor in it
        public List<Color> NormalSelectableColors = new List<Color>();
        public List<Color> HighlightedSelectableColors = new List<Color>();
        public List<Color> DisabledSelectableColors = new List<Color>();
        public List<Color> PressedSelectableColors = new List<Color>();
        public List<Color> IsOnSelectableColors = new List<Color>();


        /// <summary>
        /// Language names come back translated in I2's own order, so an index here matches the list
        /// SetOptionIndex indexes. UserSex returns its keys as they are, ButtonColor returns
        /// translated names, and an unhandled type returns an empty list.
        /// </summary>
        public List<string> GetOptions(SettingsType settingsType)
        {
            var ret = new List<string>();
            switch (settingsType)
            {
                case SettingsType.Language:
                    ret = LocalizationManager.GetAllLanguages().Select( languageName => DisplayLanguageNameFromI2Name(languageName)).ToList();
                    break;
                case SettingsType.LanguageCodes:
                    ret = LocalizationManager.GetAllLanguagesCode(true, true).ToList();
                    break;
                case SettingsType.UserSex:
                    ret = new List<string>() { LocalizationStaticKeys.PAUSEMENUVIEW_Settings_LanguageSexHe, LocalizationStaticKeys.PAUSEMENUVIEW_Settings_LanguageSexShe};
                    break;
                case SettingsType.ButtonColor:
                    ret = new List<string>() { LocalizationStaticKeys.PAUSEMENUVIEW_Settings_ButtonsColor_Green.GetTranslationFromId(), LocalizationStaticKeys.PAUSEMENUVIEW_Settings_ButtonsColor_Blue.GetTranslationFromId() };
                    break;
                default:
                    Debug.LogError($"case not implemented for {settingsType}");
                    break;
            }

            return ret;
        }

        private string DisplayLanguageNameFromI2Name(string languageName)
        {
            return (LanguagePrefix + languageName.Replace(" ", "_")).GetTranslationFromId();
        }

        /// <summary>
        /// Clamps first, so 1.7 is stored as 1 and -0.2 as 0. Returns true and raises the event
        /// even for an unhandled type.
        /// </summary>
        public bool SetValue(float value, SettingsType settingsType)
        {
            value = Mathf.Clamp(value, 0, 1);

            switch (settingsType)
            {
                case SettingsType.CameraSpeed:
                    VMUserPrefsManager.SetValue(PCUserPrefsKeys.CameraSpeedKey, value);
                    break;
                case SettingsType.ZoomSpeed:
                    VMUserPrefsManager.SetValue(PCUserPrefsKeys.ZoomSpeedKey, value);
                    break;
                default:
                    Debug.LogError($"case not implemented for {settingsType}");
                    break;
            }

            ModifiedNonSerializedSettingsValue?.Invoke(settingsType);

            return true;
        }

        /// <summary>
        /// A negative index returns false with no event. A language index past the end changes
        /// nothing, yet still returns true and raises the event.
        /// </summary>
        public bool SetOptionIndex(int index, SettingsType settingsType)
        {
            if (index < 0)
                return false;

            switch (settingsType)
            {
                case SettingsType.Language:
                    var options = LocalizationManager.GetAllLanguages();
                    if (options.Count > index)
                        LocalizationManager.CurrentLanguage = options[index];
                    break;
                case SettingsType.UserSex:
                    VMUserPrefsManager.SetValue(PCUserPrefsKeys.UserSexKey, index);
                    break;
                case SettingsType.ButtonColor:
                    VMUserPrefsManager.SetValue(PCUserPrefsKeys.ButtonColorIndex, index);
                    break;
                default:
                    Debug.LogError($"case not implemented for {settingsType}");
                    break;
            }

            ModifiedNonSerializedSettingsValue?.Invoke(settingsType);

            return true;
        }





        /// <summary>
        /// Falls back to GetDefaultValue when no value has been stored yet under the key.
        /// </summary>
        public float GetCurrentValue(SettingsType settingsType)
        {

            switch (settingsType)
            {
                case SettingsType.CameraSpeed:
                    if (!VMUserPrefsManager.HasKey<float>(PCUserPrefsKeys.CameraSpeedKey))
                        return GetDefaultValue(SettingsType.CameraSpeed);
                    return VMUserPrefsManager.GetValue(PCUserPrefsKeys.CameraSpeedKey);
                case SettingsType.ZoomSpeed:
                    if (!VMUserPrefsManager.HasKey<float>(PCUserPrefsKeys.ZoomSpeedKey))
                        return GetDefaultValue(SettingsType.ZoomSpeed);
                    return VMUserPrefsManager.GetValue(PCUserPrefsKeys.ZoomSpeedKey);
                default:
                    Debug.LogError($"case not implemented for {settingsType}");
                    return 0;
            }
        }

        /// <summary>
        /// Language and UserSex go back to option index 0, so Language becomes the first language
        /// I2 lists. ButtonColor and LanguageCodes reach the logging branch and are not restored.
        /// </summary>
        public void RestoreDefaut(SettingsType settingsType)
        {
            switch (settingsType)
            {
                case SettingsType.Language:
                case SettingsType.UserSex:
                    SetOptionIndex(GetDefaultOptionIndex(settingsType), settingsType);
                    break;
                case SettingsType.CameraSpeed:
                case SettingsType.ZoomSpeed:
                    SetValue(GetDefaultValue(settingsType), settingsType);
                    break;
                default:
                    Debug.Log(string.Format("{0}: missing code for settings [{1}]", nameof(PCSettingsManager), settingsType));
                    break;
            }
        }

        /// <summary>
        /// Every handled case yields 0.5, the same value as DefaultValue, so all types currently
        /// default to 0.5.
        /// </summary>
        public float GetDefaultValue(SettingsType settingsType)
        {
            var ret = DefaultValue;
            switch (settingsType)
            {
                case SettingsType.CameraSpeed:
                    ret = 0.5f;
                    break;
                case SettingsType.ZoomSpeed:
                    ret = 0.5f;
                    break;
                default:
                    break;
            }

            return ret;
        }


        /// <summary>
        /// Language and LanguageCodes find the current entry by searching the option list. UserSex
        /// and ButtonColor return the stored index directly, without checking it against the list.
        /// </summary>
        public int GetCurrentOptionIndex(SettingsType settingsType)
        {
            string current = "";
            switch (settingsType)
            {
                case SettingsType.Language:
                    // CurrentLanguage holds the I2 name, so it is turned into the same translated
                    // display name that GetOptions returns before comparing.
                    current = DisplayLanguageNameFromI2Name(LocalizationManager.CurrentLanguage);
                    break;
                case SettingsType.LanguageCodes:
                    current = LocalizationManager.CurrentLanguageCode;
                    break;
                case SettingsType.UserSex:
                    return VMUserPrefsManager.GetValue(PCUserPrefsKeys.UserSexKey);
                case SettingsType.ButtonColor:
                    return VMUserPrefsManager.GetValue(PCUserPrefsKeys.ButtonColorIndex);
                default:
                    Debug.LogError($"case not implemented for {settingsType}");
                    break;
            }


            // When nothing matches, including unhandled types where current stays empty, the
            // result falls back to 0.
            var options = GetOptions(settingsType);
            for (int i = 0; i < options.Count; i++)
            {
                if (options[i] == current)
                    return i;
            }



            return 0;
        }

        /// <summary>
        /// Every settings type defaults to the first option.
        /// </summary>
        public int GetDefaultOptionIndex(SettingsType settingsType)
        {
            return 0;
        }


        /// <summary>
        /// Uses the index GetCurrentOptionIndex returns to pick from the same list GetOptions
        /// builds.
        /// </summary>
        public string GetCurrentOption(SettingsType settingsType)
        {
            return GetOptions(settingsType)[GetCurrentOptionIndex(settingsType)];
        }
    }
}
