/*
 * Translates a uGUI desktop interface between English and three other languages by recording each
 * Text's and Dropdown's English source and rewriting the displayed strings from a fixed phrase
 * table. Awake builds the table and publishes the instance through Current. Start calls
 * Initialize, which scans the canvas once, wires the selector buttons and restores the saved
 * language through SetLanguage, which re-applies every binding. Localize resolves a string in
 * three stages: an exact table lookup, then a normalised music-section label, then a known English
 * prefix whose remainder is localized recursively. LateUpdate retranslates the current-period
 * label every frame and, at most every 0.2 seconds, any text or option another script has
 * overwritten.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace SpatialBehaviorEngine.Apps.SpatialMusicDesktop
{
    /// <summary>
    /// The desktop-specific English, German, Chinese, and Japanese source text.
    /// English is always the original shipped experience. Selecting another
    /// language translates those definitions rather than maintaining two
    /// divergent experiences.
    /// </summary>
    [DefaultExecutionOrder(90)]
    public sealed class SpatialMusicDesktopLocalization : MonoBehaviour
    {
        /// <summary>
        /// PlayerPrefs key holding the language as its enum integer. Initialize reads it and
        /// SetLanguage writes it, in both cases only in play mode.
        /// </summary>
        private const string LanguagePreferenceKey = "SpatialMusicDesktop.Language";

        /// <summary>
        /// Limits the scan in CaptureBindings to this canvas. When it is null, the scan starts from
        /// the root of this object's own hierarchy.
        /// </summary>
        [Header("Scope")]
        public Canvas rootCanvas;

        [Header("Language selector")]
        public Button languageMenuButton;
        /// <summary>
        /// This label is excluded from the bindings and is set directly from
        /// GetLanguageButtonLabel, so it always names the chosen language in that language's own
        /// script.
        /// </summary>
        public Text languageMenuButtonText;
        public GameObject languageMenuPanel;
        /// <summary>
        /// The child Text of each language button is excluded from the bindings, so each option
        /// keeps its own label in every language. ApplyLanguageOptionFonts gives each button a font
        /// that can render it.
        /// </summary>
        public Button englishButton;
        public Button chineseButton;
        public Button germanButton;
        public Button japaneseButton;

        /// <summary>
        /// Set to the most recent instance in Awake and cleared in OnDestroy only if it still
        /// points here. The static helpers fall back to plain English while it is null.
        /// </summary>
        public static SpatialMusicDesktopLocalization Current { get; private set; }

        public SpatialMusicDesktopLanguage CurrentLanguage
        {
            get { return currentLanguage; }
        }

        /// <summary>
        /// The three target strings for one English phrase. English itself is the dictionary key,
        /// so it has no field here.
        /// </summary>
        private struct Translation
        {
            public string chinese;
            public string german;
            public string japanese;

            public Translation(string chinese, string german, string japanese)
            {
                this.chinese = chinese;
                this.german = german;
                this.japanese = japanese;
            }
        }

        /// <summary>
        /// Tracks one Text component. lastApplied is the exact string this class last wrote, so a
        /// displayed value that differs from it means another script replaced the text. uppercase
        /// is applied after translation.
        /// </summary>
        private sealed class TextBinding
        {
            public Text text;
            public string englishSource;
            public string lastApplied;
            public bool uppercase;
        }

        /// <summary>
        /// Two parallel lists indexed by option position: the English source of each option and the
        /// string last written to it.
        /// </summary>
        private sealed class DropdownBinding
        {
            public Dropdown dropdown;
            public readonly List<string> englishOptions = new List<string>();
            public readonly List<string> lastAppliedOptions = new List<string>();
        }

        private readonly List<TextBinding> textBindings = new List<TextBinding>();
        private readonly List<DropdownBinding> dropdownBindings = new List<DropdownBinding>();
        /// <summary>
        /// The ordinal comparer makes keys match exactly, including case and spacing, so "Near" and
        /// "NEAR" would need separate entries.
        /// </summary>
        private readonly Dictionary<string, Translation> translations =
            new Dictionary<string, Translation>(StringComparer.Ordinal);
        /// <summary>
        /// A null value records a failed OS font search for that language. ResolveFont then returns
        /// defaultFont without searching again.
        /// </summary>
        private readonly Dictionary<SpatialMusicDesktopLanguage, Font> localizedFonts =
            new Dictionary<SpatialMusicDesktopLanguage, Font>();
        private SpatialMusicDesktopLanguage currentLanguage;
        /// <summary>
        /// The first non-null font met during the scan. It is used for English and German and as
        /// the fallback when no CJK font is found.
        /// </summary>
        private Font defaultFont;
        private bool initialized;
        /// <summary>
        /// Measured in unscaled time, so the throttle keeps running when Time.timeScale is zero.
        /// </summary>
        private float nextDynamicRefresh;

        // The current-period control is owned by the timeline updater and can
        // change every frame during playback. Keeping this direct reference
        // lets it be retranslated every frame without scanning all bindings.
        private TextBinding currentPeriodBinding;

        /// <summary>
        /// Runs before any Start in the scene, so scripts that call the static helpers from Start
        /// or later find both the instance and the table.
        /// </summary>
        private void Awake()
        {
            Current = this;
            BuildTranslationTable();
        }

        private void Start()
        {
            // Capturing in Start, after every scene Awake, means text assigned during Awake is
            // recorded as its English source.
            Initialize();
        }

        private void LateUpdate()
        {
            // Nothing is bound before Initialize, and currentPeriodBinding would still be null.
            if (!initialized) return;

            // Resolved once per frame and shared by both refresh passes.
            Font currentFont = ResolveFont(currentLanguage);
            // Let the existing displayed-period updater finish in Update,
            // then translate its current label before the frame is drawn.
            RefreshLivePeriodText(currentFont);

            // A small throttle avoids comparing every binding on every frame
            // while still catching text/options changed by another
            // component after the initial localization pass.
            if (Time.unscaledTime < nextDynamicRefresh) return;
            // For example, a pass at t = 1.00 s blocks the next comparison until t = 1.20 s,
            // whatever the frame rate.
            nextDynamicRefresh = Time.unscaledTime + 0.2f;
            RefreshChangedRuntimeText(currentFont);
        }

        /// <summary>
        /// Lets the timeline updater translate its just-written current-period
        /// text immediately after establishing its newly selected English
        /// source. The per-frame LateUpdate refresh remains as a safety net.
        /// </summary>
        public void RefreshLivePeriodText()
        {
            // Calls before Initialize are ignored because no binding exists yet.
            if (!initialized) return;
            RefreshLivePeriodText(ResolveFont(currentLanguage));
        }

        private void OnDestroy()
        {
            // Removes the same handlers that RegisterListeners added, so the buttons hold no
            // delegates to a destroyed component.
            UnregisterListeners();
            // A newer instance that has already replaced Current is left in place.
            if (Current == this) Current = null;
        }

        public void Initialize()
        {
            // Usually Awake has built this table already. This guard makes
            // Initialize safe even when it is called before Awake or from an
            // editor-driven setup path.
            if (translations.Count == 0) BuildTranslationTable();

            // The scan and the listener wiring happen once. Later calls to Initialize only re-read
            // the language and reapply it, without duplicate bindings or doubled click handlers.
            if (!initialized)
            {
                CaptureBindings();
                RegisterListeners();
                initialized = true;
            }

            // During play the learner's saved language is restored; outside
            // play mode the scene stays English.
            int languageIndex = Application.isPlaying
                ? PlayerPrefs.GetInt(LanguagePreferenceKey, 0)
                : 0;
            // SetLanguage clamps the index, so a stale or corrupted stored value still maps to a
            // valid language.
            SetLanguage(languageIndex);
        }

        /// <summary>
        /// Bound to languageMenuButton. It shows or hides the panel and does nothing when no panel
        /// is assigned.
        /// </summary>
        public void ToggleLanguageMenu()
        {
            if (languageMenuPanel != null)
            {
                bool show = !languageMenuPanel.activeSelf;
                // In uGUI the last sibling draws on top, so the opened panel appears above the
                // controls around it.
                if (show) languageMenuPanel.transform.SetAsLastSibling();
                languageMenuPanel.SetActive(show);
            }
        }

        public void SetLanguage(int languageIndex)
        {
            // The index is clamped into the enum's range: a negative value becomes 0 (English),
            // and a value past the end becomes the last enum value.
            currentLanguage = (SpatialMusicDesktopLanguage)Mathf.Clamp(
                languageIndex,
                0,
                Enum.GetValues(typeof(SpatialMusicDesktopLanguage)).Length - 1);

            if (Application.isPlaying)
            {
                // Persisted only during play, matching Initialize, which ignores the stored value
                // outside play mode.
                PlayerPrefs.SetInt(LanguagePreferenceKey, (int)currentLanguage);
                PlayerPrefs.Save();
            }

            // Rewrites every binding, the selector label and the option fonts before the panel
            // closes.
            ApplyLanguage();
            // Closes the menu after a choice, including when SetLanguage is called from
            // Initialize.
            if (languageMenuPanel != null) languageMenuPanel.SetActive(false);
        }

        /// <summary>
        /// Translate a source experience/default string. Runtime song names,
        /// file names, percentages, timings, and diagnostics deliberately pass
        /// through unchanged unless their recognizable prefix is part of the
        /// localized application state.
        /// </summary>
        public string Localize(string english)
        {
            // English, null and empty input pass through unchanged, so English mode never consults
            // the table.
            if (string.IsNullOrEmpty(english) ||
                currentLanguage == SpatialMusicDesktopLanguage.English)
            {
                return english;
            }

            Translation translation;
            // An exact phrase match wins first, so a string such as "Pre-Chorus" resolves without
            // normalisation.
            if (translations.TryGetValue(english, out translation))
                return SelectTranslation(translation);

            string musicSectionTranslation;
            // Next, the string is tried as a music-section name, for example "pre_chorus 2" or
            // "Opening".
            if (TryLocalizeMusicSectionLabel(english, out musicSectionTranslation))
                return musicSectionTranslation;

            // Finally, prefix rules are tried. When none applies, the English text is shown as it
            // is, as with song names or numbers.
            return TranslatePrefixedValue(english) ?? english;
        }

        public static string LocalizeCurrent(string english)
        {
            // Lets callers localize without checking whether a localization component exists in
            // the scene.
            return Current != null ? Current.Localize(english) : english;
        }

        /// <summary>
        /// Runtime phrase builders pass a completed English sentence here so
        /// they can retain their full context while still using the current
        /// language bundle. The source is tracked and relocalized if a user
        /// switches languages before the next runtime state update.
        /// </summary>
        public void SetLocalizedText(Text target, string english, bool uppercase = false)
        {
            // A null target is ignored without creating a binding.
            if (target == null) return;

            TextBinding binding = null;
            // Linear search by component reference, so repeated calls for the same Text reuse one
            // binding instead of growing the list.
            for (int i = 0; i < textBindings.Count; i++)
            {
                if (textBindings[i].text == target)
                {
                    binding = textBindings[i];
                    break;
                }
            }

            // A Text missed by the scan, for example one created later or outside the scanned
            // root, is bound here so later language switches reach it too.
            if (binding == null)
            {
                binding = new TextBinding { text = target };
                textBindings.Add(binding);
            }

            // The English source is stored before the translated text is written. Because
            // lastApplied equals the displayed text, RefreshTextBinding will not mistake the
            // translation for new English.
            binding.englishSource = english;
            binding.uppercase = uppercase;
            string translated = Localize(english);
            if (uppercase) translated = translated.ToUpperInvariant();
            target.text = translated;
            binding.lastApplied = translated;

            Font font = ResolveFont(currentLanguage);
            // When no font resolves, the Text keeps its current font.
            if (font != null) target.font = font;
        }

        /// <summary>
        /// Convenience for callers which already know they are constructing
        /// English and should not have to check whether the optional
        /// localization component is present in every scene.
        /// </summary>
        public static void SetCurrentText(Text target, string english)
        {
            // Uses no uppercasing. The plain text assignment keeps scenes without the component
            // working in English.
            if (Current != null)
                Current.SetLocalizedText(target, english);
            else if (target != null)
                target.text = english;
        }

        private void CaptureBindings()
        {
            // Clears any earlier scan. Initialize's flag means this normally runs once per
            // instance.
            textBindings.Clear();
            dropdownBindings.Clear();
            currentPeriodBinding = null;
            // transform.root is the top of this object's hierarchy, so without a canvas the scan
            // covers every Text under that root.
            Transform root = rootCanvas != null ? rootCanvas.transform : transform.root;
            // Passing true includes inactive objects, so hidden panels are already translated when
            // they open.
            foreach (Text text in root.GetComponentsInChildren<Text>(true))
            {
                // Selector labels are skipped so that ApplyLanguage never rewrites the language
                // names on their own buttons.
                if (text == null || IsLanguageSelectorText(text)) continue;
                // Which font becomes the default depends on hierarchy order, because the first
                // Text with a font wins.
                if (defaultFont == null && text.font != null) defaultFont = text.font;
                // Whatever a Text shows at scan time becomes its English source. lastApplied is
                // set to the same value so no refresh fires until another script changes the text.
                var binding = new TextBinding { text = text, englishSource = text.text, lastApplied = text.text };
                textBindings.Add(binding);
                // Matches by object name or by the live prefix. If several Texts match, the last
                // one scanned is kept.
                if (IsCurrentPeriodText(text)) currentPeriodBinding = binding;
            }

            Dropdown[] dropdowns = root.GetComponentsInChildren<Dropdown>(true);
            for (int i = 0; i < dropdowns.Length; i++)
            {
                var binding = new DropdownBinding { dropdown = dropdowns[i] };
                // Options are copied in order into both lists, so indices line up with the
                // dropdown's options.
                for (int j = 0; j < dropdowns[i].options.Count; j++)
                {
                    string option = dropdowns[i].options[j].text;
                    binding.englishOptions.Add(option);
                    binding.lastAppliedOptions.Add(option);
                }
                dropdownBindings.Add(binding);
            }
        }

        private void RegisterListeners()
        {
            // Null-conditional calls skip buttons that are not assigned.
            languageMenuButton?.onClick.AddListener(ToggleLanguageMenu);
            englishButton?.onClick.AddListener(SelectEnglish);
            chineseButton?.onClick.AddListener(SelectChinese);
            germanButton?.onClick.AddListener(SelectGerman);
            japaneseButton?.onClick.AddListener(SelectJapanese);
        }

        private void UnregisterListeners()
        {
            languageMenuButton?.onClick.RemoveListener(ToggleLanguageMenu);
            englishButton?.onClick.RemoveListener(SelectEnglish);
            chineseButton?.onClick.RemoveListener(SelectChinese);
            germanButton?.onClick.RemoveListener(SelectGerman);
            japaneseButton?.onClick.RemoveListener(SelectJapanese);
        }

        /// <summary>
        /// Each handler passes a fixed enum value through SetLanguage, so a button click also saves
        /// the choice and closes the menu.
        /// </summary>
        private void SelectEnglish() { SetLanguage((int)SpatialMusicDesktopLanguage.English); }
        private void SelectChinese() { SetLanguage((int)SpatialMusicDesktopLanguage.ChineseSimplified); }
        private void SelectGerman() { SetLanguage((int)SpatialMusicDesktopLanguage.German); }
        private void SelectJapanese() { SetLanguage((int)SpatialMusicDesktopLanguage.Japanese); }

        /// <summary>
        /// Every binding is rebuilt from its stored English source rather than from the displayed
        /// text, so switching from German to Japanese never feeds German into the lookup.
        /// </summary>
        private void ApplyLanguage()
        {
            Font font = ResolveFont(currentLanguage);

            for (int i = 0; i < textBindings.Count; i++)
            {
                TextBinding binding = textBindings[i];
                // Destroyed Text components are skipped but kept in the list.
                if (binding.text == null) continue;
                string localized = Localize(binding.englishSource);
                // Uppercasing happens after the lookup, because table keys are matched against the
                // original English casing.
                if (binding.uppercase) localized = localized.ToUpperInvariant();
                binding.text.text = localized;
                // Recording the written string stops the next throttled refresh from treating it
                // as a new source.
                binding.lastApplied = localized;
                if (font != null) binding.text.font = font;
            }

            for (int i = 0; i < dropdownBindings.Count; i++)
                ApplyDropdownLanguage(dropdownBindings[i], font);

            if (languageMenuButtonText != null)
            {
                // Set from fixed strings rather than the table, because this label was excluded
                // from the bindings.
                languageMenuButtonText.text = GetLanguageButtonLabel(currentLanguage);
                if (font != null) languageMenuButtonText.font = font;
            }
            // Re-run on each change so the option fonts stay correct even when defaultFont was
            // assigned late.
            ApplyLanguageOptionFonts();
        }

        /// <summary>
        /// Writes translated options into the dropdown in place and records each one as last
        /// applied.
        /// </summary>
        private void ApplyDropdownLanguage(DropdownBinding binding, Font font)
        {
            if (binding.dropdown == null) return;

            // Only indices present in both lists are translated. For example, with 5 live options
            // and 3 English sources, options 3 and 4 keep their current text.
            int count = Mathf.Min(binding.dropdown.options.Count, binding.englishOptions.Count);
            while (binding.lastAppliedOptions.Count < count) binding.lastAppliedOptions.Add(string.Empty);

            // Each option is translated from its English source, not from its current text.
            for (int i = 0; i < count; i++)
            {
                string localized = Localize(binding.englishOptions[i]);
                binding.dropdown.options[i].text = localized;
                binding.lastAppliedOptions[i] = localized;
            }

            // The caption and item template both get the font, so the closed and opened dropdown
            // render the same script.
            if (font != null)
            {
                if (binding.dropdown.captionText != null)
                    binding.dropdown.captionText.font = font;
                if (binding.dropdown.itemText != null)
                    binding.dropdown.itemText.font = font;
            }

            // Without this call, the caption would keep showing the selected option's old text
            // until the selection changed.
            binding.dropdown.RefreshShownValue();
        }

        /// <summary>
        /// Some scene scripts constantly retarget labels at run time. Refresh a
        /// changed English source as it appears, while leaving translated
        /// display text in place. This is intentionally a cheap comparison
        /// with the last applied text rather than a dictionary lookup of every string.
        /// </summary>
        private void RefreshChangedRuntimeText(Font font)
        {
            // Each text binding retranslates only if its displayed text differs from the last
            // string written.
            for (int i = 0; i < textBindings.Count; i++)
                RefreshTextBinding(textBindings[i], font);

            for (int i = 0; i < dropdownBindings.Count; i++)
            {
                DropdownBinding binding = dropdownBindings[i];
                if (binding.dropdown == null) continue;
                // A change in option count counts as a change, whatever the option texts are.
                bool changed = binding.dropdown.options.Count != binding.englishOptions.Count;
                if (!changed)
                {
                    for (int j = 0; j < binding.dropdown.options.Count; j++)
                    {
                        // The counts matched above, so j is valid in lastAppliedOptions.
                        if (binding.dropdown.options[j].text != binding.lastAppliedOptions[j])
                        {
                            changed = true;
                            break;
                        }
                    }
                }
                if (!changed) continue;

                // An option still showing what was applied keeps its English source.
                List<string> previousEnglish = new List<string>(binding.englishOptions);
                // The snapshots are taken before clearing so that untouched options keep their
                // original English source.
                List<string> previousApplied = new List<string>(binding.lastAppliedOptions);
                binding.englishOptions.Clear();
                binding.lastAppliedOptions.Clear();
                for (int j = 0; j < binding.dropdown.options.Count; j++)
                {
                    string option = binding.dropdown.options[j].text;
                    // Example: English ["Calm","Lively"], applied ["Ruhig","Lebhaft"], dropdown
                    // now ["Ruhig","Fast"]. Index 0 still shows what was applied and keeps "Calm";
                    // index 1 changed, so "Fast" becomes its new English source.
                    bool unchanged = j < previousEnglish.Count && j < previousApplied.Count && option == previousApplied[j];
                    binding.englishOptions.Add(unchanged ? previousEnglish[j] : option);
                    binding.lastAppliedOptions.Add(option);
                }
                // The rebuilt lists have equal lengths, so every option is translated again and
                // the caption refreshed.
                ApplyDropdownLanguage(binding, font);
            }
        }

        private void RefreshTextBinding(TextBinding binding, Font font)
        {
            // Returns when the Text still shows what this class wrote. Any other value is treated
            // as a new English source written by another script.
            if (binding == null || binding.text == null || binding.text.text == binding.lastApplied) return;
            // The incoming text replaces the English source, so later language switches translate
            // from it.
            binding.englishSource = binding.text.text;
            string translated = Localize(binding.englishSource);
            if (binding.uppercase) translated = translated.ToUpperInvariant();
            binding.text.text = translated;
            binding.lastApplied = translated;
            if (font != null) binding.text.font = font;
        }

        private void RefreshLivePeriodText(Font font)
        {
            // Only the current-period binding is checked, which keeps the per-frame cost to a
            // single string comparison.
            RefreshTextBinding(currentPeriodBinding, font);
        }

        private static bool IsCurrentPeriodText(Text text)
        {
            // Recognised either by the object name or by text starting with the English
            // current-period prefix at scan time. Both comparisons are ordinal.
            return text != null &&
                   (string.Equals(text.name, "Current Period", StringComparison.Ordinal) ||
                    text.text.StartsWith("CURRENT PERIOD  ·  ", StringComparison.Ordinal));
        }

        private bool IsLanguageSelectorText(Text text)
        {
            // The menu button label is compared by reference. The option labels are found by
            // hierarchy.
            if (text == languageMenuButtonText) return true;
            return IsChildTextOf(text, englishButton) ||
                   IsChildTextOf(text, chineseButton) ||
                   IsChildTextOf(text, germanButton) ||
                   IsChildTextOf(text, japaneseButton);
        }

        private static bool IsChildTextOf(Text text, Button button)
        {
            // IsChildOf also returns true for the button's own transform, so a Text on the button
            // object itself counts too.
            return button != null && text.transform.IsChildOf(button.transform);
        }

        private void ApplyLanguageOptionFonts()
        {
            // English and German share the default font. The CJK buttons get their language's font
            // whatever language is active, so each native name renders.
            ApplyButtonFont(englishButton, defaultFont);
            ApplyButtonFont(germanButton, defaultFont);
            ApplyButtonFont(chineseButton, ResolveFont(SpatialMusicDesktopLanguage.ChineseSimplified));
            ApplyButtonFont(japaneseButton, ResolveFont(SpatialMusicDesktopLanguage.Japanese));
        }

        private static void ApplyButtonFont(Button button, Font font)
        {
            // When a font is missing, the label keeps whatever font it already has.
            if (button == null || font == null) return;
            // Only the first Text under the button, including inactive ones, is changed.
            Text label = button.GetComponentInChildren<Text>(true);
            if (label != null) label.font = font;
        }

        private Font ResolveFont(SpatialMusicDesktopLanguage language)
        {
            // English and German are treated as Latin script and never trigger an OS font search.
            if (language == SpatialMusicDesktopLanguage.English ||
                language == SpatialMusicDesktopLanguage.German) return defaultFont;

            Font cachedFont;
            // A cached null means an earlier search failed, so the default font is returned
            // immediately.
            if (localizedFonts.TryGetValue(language, out cachedFont))
                return cachedFont != null ? cachedFont : defaultFont;

            // Family names are listed in order of preference for Simplified Chinese and for
            // Japanese. The first one found installed wins.
            string[] preferred = language == SpatialMusicDesktopLanguage.ChineseSimplified
                ? new[] { "Microsoft YaHei UI", "Microsoft YaHei", "Noto Sans CJK SC", "Noto Sans SC", "Droid Sans Fallback" }
                : new[] { "Yu Gothic UI", "Yu Gothic", "Meiryo UI", "Meiryo", "Noto Sans CJK JP", "Noto Sans JP", "Droid Sans Fallback" };
            // Queried once per unresolved language, since success and failure are both cached
            // afterwards.
            string[] installed = Font.GetOSInstalledFontNames();
            for (int i = 0; i < preferred.Length; i++)
            {
                for (int j = 0; j < installed.Length; j++)
                {
                    // Names are compared case-insensitively, and the installed spelling is the one
                    // passed to the font factory.
                    if (!string.Equals(preferred[i], installed[j], StringComparison.OrdinalIgnoreCase)) continue;
                    // Created once per language and reused for every later lookup.
                    Font created = Font.CreateDynamicFontFromOSFont(installed[j], 20);
                    localizedFonts[language] = created;
                    return created;
                }
            }

            // Never store the normal English fallback as a localized font.
            // If English is selected later, localizedFonts must not prevent
            // ResolveFont from returning the original application font.
            localizedFonts[language] = null;
            // Caching null keeps later calls from rescanning the OS font list, while the caller
            // still receives the default font.
            return defaultFont;
        }

        /// <summary>
        /// Normalises free-form section names to canonical table keys, keeping a trailing number.
        /// It returns false when the name is not a known section.
        /// </summary>
        private bool TryLocalizeMusicSectionLabel(string english, out string localized)
        {
            localized = null;
            // Blank input is rejected before trimming and splitting.
            if (string.IsNullOrWhiteSpace(english)) return false;
            string source = english.Trim();
            string numberSuffix = string.Empty;

            // lastSpace > 0 requires a word before the number. For "Verse 2", the suffix becomes
            // "2" and the name becomes "Verse", while a lone "2" is left alone.
            int lastSpace = source.LastIndexOf(' ');
            int trailingNumber;
            if (lastSpace > 0 &&
                int.TryParse(source.Substring(lastSpace + 1), out trailingNumber))
            {
                // The suffix is re-emitted from the parsed integer, so "Verse 02" comes out as
                // "Verse" plus "2".
                numberSuffix = trailingNumber.ToString();
                source = source.Substring(0, lastSpace);
            }

            // Hyphens, underscores and spaces are dropped and the name is lowercased, so
            // "Pre-Chorus", "pre_chorus" and "PRE CHORUS" all become "prechorus".
            string key = source
                .Replace("-", string.Empty)
                .Replace("_", string.Empty)
                .Replace(" ", string.Empty)
                .ToLowerInvariant();

            string canonical;
            // Several spellings can map to one canonical key, for example "opening" to Intro and
            // "interlude" to Instrumental. Each canonical string must exist as a table key.
            switch (key)
            {
                case "intro":
                case "opening":
                    canonical = "Intro";
                    break;
                case "verse":
                    canonical = "Verse";
                    break;
                case "prechorus":
                case "prehook":
                    canonical = "PreChorus";
                    break;
                case "chorus":
                    canonical = "Chorus";
                    break;
                case "finalchorus":
                    canonical = "Final Chorus";
                    break;
                case "bridge":
                    canonical = "Bridge";
                    break;
                case "rap":
                    canonical = "Rap";
                    break;
                case "hook":
                    canonical = "Hook";
                    break;
                case "instrumental":
                case "interlude":
                    canonical = "Instrumental";
                    break;
                case "breakdown":
                    canonical = "Breakdown";
                    break;
                case "buildup":
                    canonical = "Build-up";
                    break;
                case "drop":
                    canonical = "Drop";
                    break;
                case "solo":
                    canonical = "Solo";
                    break;
                case "outro":
                    canonical = "Outro";
                    break;
                case "finale":
                    canonical = "Finale";
                    break;
                case "unlabelled":
                case "unlabeled":
                case "unknown":
                    canonical = "Unlabelled";
                    break;
                case "silence":
                    canonical = "Silence";
                    break;
                default:
                    return false;
            }

            Translation translation;
            // A canonical name without a table entry makes the whole match fail, so Localize moves
            // on to the prefix rules.
            if (!translations.TryGetValue(canonical, out translation)) return false;
            localized = SelectTranslation(translation);
            // The number follows the translated label after one space. For example, German turns
            // "chorus 2" into "Refrain 2".
            if (!string.IsNullOrEmpty(numberSuffix))
                localized = localized + " " + numberSuffix;
            return true;
        }

        private string TranslatePrefixedValue(string english)
        {
            string translated;
            // The rules are tried in this order, and the first matching English prefix wins. For
            // example, "CURRENT PERIOD  ·  Chorus 2" in German becomes "AKTUELLER SONGTEIL  ·
            // Refrain 2".
            if (TryTranslatePrefix(english, "Selected: ", "已选择：", "Ausgewählt: ", "選択中：", out translated))
                return translated;
            if (TryTranslatePrefix(english, "CURRENT PERIOD  ·  ", "当前段落  ·  ", "AKTUELLER SONGTEIL  ·  ", "再生中のパート  ·  ", out translated))
                return translated;
            if (TryTranslatePrefix(english, "Preset: ", "预设：", "Voreinstellung: ", "プリセット：", out translated))
                return translated;
            if (TryTranslatePrefix(english, "Behavior JSON saved:\n", "行为 JSON 已保存：\n", "Verhaltens-JSON gespeichert:\n", "ビヘイビア JSON を保存しました：\n", out translated))
                return translated;
            if (TryTranslatePrefix(english, "Spatial recording saved:\n", "空间音乐已保存：\n", "Räumliche Aufnahme gespeichert:\n", "空間録音を保存しました：\n", out translated))
                return translated;
            // Null tells Localize that no prefix matched.
            return null;
        }

        private bool TryTranslatePrefix(string value, string englishPrefix,
            string chinesePrefix, string germanPrefix, string japanesePrefix,
            out string translated)
        {
            translated = null;
            // The match is ordinal and case-sensitive, and the spacing and line breaks in the
            // prefix must match exactly.
            if (!value.StartsWith(englishPrefix, StringComparison.Ordinal)) return false;
            string rest = value.Substring(englishPrefix.Length);
            // Translate the remainder as a unit, e.g. a section label.
            string localizedRest = Localize(rest);
            switch (currentLanguage)
            {
                case SpatialMusicDesktopLanguage.ChineseSimplified:
                    translated = chinesePrefix + localizedRest; break;
                case SpatialMusicDesktopLanguage.German:
                    translated = germanPrefix + localizedRest; break;
                case SpatialMusicDesktopLanguage.Japanese:
                    translated = japanesePrefix + localizedRest; break;
                default:
                    // For English the value is returned as it is. Localize never calls this for
                    // English, because it returns before reaching the prefix rules.
                    translated = value; break;
            }
            return true;
        }

        /// <summary>
        /// Picks the field for the active language. Both callers run only for non-English
        /// languages, because Localize returns early for English.
        /// </summary>
        private string SelectTranslation(Translation translation)
        {
            switch (currentLanguage)
            {
                case SpatialMusicDesktopLanguage.ChineseSimplified:
                    return translation.chinese;
                case SpatialMusicDesktopLanguage.German:
                    return translation.german;
                case SpatialMusicDesktopLanguage.Japanese:
                    return translation.japanese;
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Each language is named in its own script or spelling, independent of the active
        /// language.
        /// </summary>
        private static string GetNativeLanguageName(SpatialMusicDesktopLanguage language)
        {
            switch (language)
            {
                case SpatialMusicDesktopLanguage.ChineseSimplified: return "中文";
                case SpatialMusicDesktopLanguage.German: return "DEUTSCH";
                case SpatialMusicDesktopLanguage.Japanese: return "日本語";
                default: return "ENGLISH";
            }
        }

        /// <summary>
        /// The selector label pairs a word for "language" in the active language with that
        /// language's native name.
        /// </summary>
        private static string GetLanguageButtonLabel(SpatialMusicDesktopLanguage language)
        {
            switch (language)
            {
                case SpatialMusicDesktopLanguage.ChineseSimplified:
                    return "语言  ·  " + GetNativeLanguageName(language);
                case SpatialMusicDesktopLanguage.German:
                    return "SPRACHE  ·  " + GetNativeLanguageName(language);
                case SpatialMusicDesktopLanguage.Japanese:
                    return "言語  ·  " + GetNativeLanguageName(language);
                default:
                    return "LANGUAGE  ·  " + GetNativeLanguageName(language);
            }
        }

        /// <summary>
        /// Indexer assignment means a repeated English key overwrites the earlier entry rather than
        /// throwing.
        /// </summary>
        private void Add(string english, string chinese, string german, string japanese)
        {
            translations[english] = new Translation(chinese, german, japanese);
        }

        private void BuildTranslationTable()
        {
            // Both Awake and Initialize call this, and the guard keeps the table from being
            // rebuilt.
            if (translations.Count > 0) return;
            // Beginner-first keyword goals.
            Add("What would you like to try?", "想尝试什么？", "Was möchtest du ausprobieren?", "何を試してみますか？");
            // Keys must equal the English scene text character for character, including
            // punctuation such as the dash.
            Add("Pick an idea — you can change it anytime.", "选择一个创意——之后随时可以更改。", "Wähle eine Idee – du kannst sie jederzeit ändern.", "アイデアを選んでください。後からいつでも変更できます。");
            Add("CHOOSE OR ADD SONGS", "选择或添加歌曲", "SONGS AUSWÄHLEN ODER HINZUFÜGEN", "曲を選択・追加");
            Add("LISTEN AND SHAPE THIS IDEA", "试听并调整这个创意", "IDEE ANHÖREN UND GESTALTEN", "このアイデアを聴いて調整");
            Add(
                "No music-editing knowledge needed. Detailed trajectory tools remain available later under Advanced.",
                "无需音乐编辑经验。之后可在“高级”中使用详细轨迹工具。",
                "Du brauchst keine Erfahrung mit Musikbearbeitung. Die Detailwerkzeuge findest du später unter „Erweitert“.",
                "音楽編集の知識は不要です。詳細な軌道ツールは「詳細設定」で利用できます。");
            Add("Singer in the Spotlight", "主唱聚光灯", "Sänger im Rampenlicht", "ボーカルをスポットライトに");
            Add("Glow Stick Concert", "荧光棒演唱会", "Lightstick-Konzert", "ペンライト・コンサート");
            Add("Dreamy Orbit", "梦幻环绕", "Verträumte Umlaufbahn", "ドリーミー・オービット");
            Add("Keep the singer clear and close while the band supports them.", "让主唱清晰且靠近，乐队在周围提供支持。", "Die Stimme bleibt klar und nah, während die Band sie unterstützt.", "ボーカルを明瞭で近くに保ち、バンドが周囲から支えます。");
            Add("Move every sound together with the pulse of a live concert.", "让所有声音跟随现场演唱会的节拍同步移动。", "Alle Klänge bewegen sich gemeinsam im Puls eines Live-Konzerts.", "すべての音がライブの鼓動に合わせて一緒に動きます。");
            Add("Let the music float around you in smooth, spacious paths.", "让音乐沿平滑、开阔的轨迹环绕漂浮。", "Die Musik schwebt auf sanften, weiten Bahnen um dich.", "音楽が滑らかで広がりのある軌道を漂います。");
            Add("SINGER IN THE\nSPOTLIGHT\n\nClear vocals · gentle band", "主唱\n聚光灯\n\n清晰人声 · 柔和伴奏", "SÄNGER IM\nRAMPENLICHT\n\nKlare Stimme · sanfte Band", "ボーカルを\nスポットライトに\n\n明瞭な歌声 · 穏やかなバンド");
            Add("GLOW STICK\nCONCERT\n\nSynchronized · beat aware", "荧光棒\n演唱会\n\n同步 · 感知节拍", "LIGHTSTICK-\nKONZERT\n\nSynchron · im Beat", "ペンライト\nコンサート\n\n同期 · ビート連動");
            Add("DREAMY\nORBIT\n\nSpacious · smooth motion", "梦幻\n环绕\n\n开阔 · 平滑运动", "VERTRÄUMTE\nBAHN\n\nWeit · sanfte Bewegung", "ドリーミー\nオービット\n\n広がり · 滑らかな動き");
            Add("SURPRISE\nME\n\nChoose an idea for me", "给我\n惊喜\n\n自动选择创意", "ÜBERRASCHE\nMICH\n\nIdee automatisch wählen", "おまかせ\n\nアイデアを自動選択");
            Add("YOUR MUSIC", "你的音乐", "DEINE MUSIK", "あなたの音楽");
            Add("Choose a song without interrupting the one currently playing.",
                "选择歌曲时不会打断当前播放。",
                "Wähle einen Song, ohne den laufenden zu unterbrechen.",
                "再生中の曲を止めずに曲を選べます。");
            Add("Add a song to begin", "添加歌曲以开始", "Song hinzufügen", "曲を追加して開始");
            Add("ADD SONGS", "添加歌曲", "SONGS HINZUFÜGEN", "曲を追加");
            Add("CURRENT IDEA", "当前创意", "AKTUELLE IDEE", "現在のアイデア");
            Add("CHOOSE ANOTHER IDEA", "选择其他创意", "ANDERE IDEE WÄHLEN", "別のアイデアを選ぶ");
            Add("RECORD CHANGES", "录制变化", "ÄNDERUNGEN AUFNEHMEN", "変更を録音");
            Add("SAVE SONG", "保存歌曲", "SONG SPEICHERN", "曲を保存");
            Add("WHAT IS HAPPENING", "当前状态", "WAS PASSIERT", "現在の状態");
            Add("WHAT SHOULD CHANGE?", "想改变什么？", "WAS SOLL SICH ÄNDERN?", "何を変えますか？");
            Add(
                "There are no wrong answers. Move one control, listen, and keep what feels good.",
                "没有错误答案。调整一个控件，试听并保留喜欢的效果。",
                "Hier gibt es kein Falsch. Beweg einen Regler, hör zu und behalte, was sich gut anfühlt.",
                "正解はありません。ひとつ動かして聴き、心地よい設定を残してください。");
            Add("VOICE", "人声", "STIMME", "ボーカル");
            Add("MOVEMENT", "运动", "BEWEGUNG", "動き");
            Add("ENERGY", "能量", "ENERGIE", "エネルギー");
            Add("COMFORT", "舒适度", "KOMFORT", "快適さ");
            Add("QUICK IDEAS", "快捷创意", "SCHNELLE IDEEN", "クイックアイデア");
            Add("BRING THE SINGER CLOSER", "让主唱更靠近", "STIMME NÄHER HOLEN", "ボーカルを近づける");
            Add("MAKE THE CHORUS BLOOM", "让副歌绽放", "REFRAIN AUFBLÜHEN LASSEN", "サビを広げる");
            Add("LET THE DRUMS DANCE", "让鼓点舞动", "DRUMS TANZEN LASSEN", "ドラムを踊らせる");
            Add("SURPRISE ME", "给我惊喜", "ÜBERRASCHE MICH", "おまかせ");
            Add("ADVANCED", "高级", "ERWEITERT", "詳細設定");
            Add("1  PICK A SONG        2  LISTEN        3  MAKE IT YOURS", "1  选择歌曲        2  试听        3  打造你的版本", "1  SONG WÄHLEN        2  ANHÖREN        3  GESTALTEN", "1  曲を選ぶ        2  聴く        3  自分らしく");
            Add("PLAY", "播放", "ABSPIELEN", "再生");
            Add("PAUSE", "暂停", "PAUSE", "一時停止");
            Add("ORIGINAL", "原声", "ORIGINAL", "オリジナル");
            Add("SPATIAL", "空间音频", "3D-AUDIO", "空間オーディオ");
            Add("Spatial · moving headphone audio", "空间音频 · 声音在耳机中移动", "3D-Audio · bewegt sich im Kopfhörer", "空間オーディオ · ヘッドホン内を移動");
            Add("Original · centered stems", "原声 · 各声部居中", "Original · Spuren in der Mitte", "オリジナル · ステムを中央に配置");
            Add("Compare the same synchronized stems centered or moving in 3D.", "比较相同同步音轨在中央或三维移动时的效果。", "Vergleiche dieselben synchronen Spuren: mittig oder bewegt in 3D.", "同じ同期ステムを中央配置と3D移動で比較します。");
            Add("Near", "近", "Nah", "近い");
            Add("Far", "远", "Fern", "遠い");
            Add("Calm", "平静", "Ruhig", "穏やか");
            Add("Lively", "活跃", "Lebhaft", "活発");
            Add("Balanced", "均衡", "Ausgewogen", "バランス");
            Add("Flowing", "流动", "Fließend", "流れる");
            Add("Soft", "柔和", "Sanft", "ソフト");
            Add("Powerful", "强劲", "Kraftvoll", "力強い");
            Add("Immersive", "沉浸", "Immersiv", "没入感");
            Add("Gentle", "舒缓", "Behutsam", "やさしい");
            // Padded slider captions are separate keys, because ordinal lookup needs the exact run
            // of spaces used in the scene.
            Add("Near                                      Far", "近                                      远", "Nah                                      Fern", "近い                                      遠い");
            Add("Calm                                      Lively", "平静                                      活跃", "Ruhig                                      Lebhaft", "穏やか                                      活発");
            Add("Soft                                      Powerful", "柔和                                      强劲", "Sanft                                      Kraftvoll", "ソフト                                      力強い");
            Add("Immersive                                      Gentle", "沉浸                                      舒缓", "Immersiv                                      Behutsam", "没入感                                      やさしい");

            // Advanced settings from the existing application.
            Add("ADVANCED AUTHORING", "高级编辑", "ERWEITERTE BEARBEITUNG", "詳細編集");
            Add("BACK TO SIMPLE", "返回简易模式", "ZURÜCK ZU EINFACH", "シンプルに戻る");
            Add("DESKTOP AUTHORING", "桌面编辑", "DESKTOP-BEARBEITUNG", "デスクトップ編集");
            Add("AVAILABLE SONG", "歌曲选择", "SONGAUSWAHL", "曲を選択");
            Add("IMPORT SONGS", "导入歌曲", "SONGS IMPORTIEREN", "曲を読み込む");
            Add("SPATIAL RULE PROFILE", "空间规则配置", "RÄUMLICHES REGELPROFIL", "空間ルールプロファイル");
            Add("Master volume", "主音量", "Gesamtlautstärke", "マスター音量");
            Add("Song position", "歌曲位置", "Songposition", "再生位置");
            Add("Restart", "重新开始", "Neu starten", "最初から");
            Add("Record", "录制", "Aufnehmen", "録音");
            Add("Stop + Save", "停止并保存", "Stoppen + speichern", "停止して保存");
            Add("EXPORT BEHAVIOR JSON", "导出行为 JSON", "VERHALTENS-JSON EXPORTIEREN", "動きの設定をJSONで書き出す");
            Add("Lock main melody", "锁定主旋律", "Hauptmelodie fixieren", "メインメロディを固定");
            Add("COMPONENT TRAJECTORY + CENTER", "组件轨迹与中心", "KOMPONENTENBAHN + ZENTRUM", "コンポーネント軌道＋中心");
            Add("Choose each component’s path, speed response, correlation, and center.", "为每个组件选择轨迹、速度响应、关联方式和中心。", "Wähle für jede Komponente Bahn, Tempoverlauf, Kopplung und Zentrum.", "各コンポーネントの軌道、速度応答、連動、中心を選びます。");
            Add("MINIMIZE", "最小化", "MINIMIEREN", "最小化");
            Add("RESTORE", "恢复", "WIEDERHERSTELLEN", "元に戻す");
            Add("SIZE ↔", "大小 ↔", "GRÖSSE ↔", "サイズ ↔");
            // Two English keys can share one translation. Both resizing labels become the same
            // German text.
            Add("RESIZE ↔", "调整大小 ↔", "GRÖSSE ↔", "サイズ変更 ↔");
            Add("Custom Path + Speed", "自定义轨迹与速度", "Eigene Bahn + Tempo", "カスタム軌道＋速度");
            Add("Reset View", "重置视图", "Ansicht zurücksetzen", "表示をリセット");
            Add("Drag: orbit   ·   Right drag: pan   ·   Wheel/pinch: zoom", "拖动：旋转   ·   右键拖动：平移   ·   滚轮/捏合：缩放", "Ziehen: drehen   ·   Rechtsziehen: verschieben   ·   Rad: zoomen", "ドラッグ：回転   ·   右ドラッグ：移動   ·   ホイール：ズーム");
            Add("Comfortable", "舒适", "Angenehm", "快適");
            Add("Beat Driven", "节拍联动", "Im Beat", "ビート連動");
            Add("Independent", "独立", "Unabhängig", "独立");
            Add("Constant", "恒定", "Konstant", "一定");
            Add("Vocal", "人声", "Stimme", "ボーカル");
            Add("Drums", "鼓", "Drums", "ドラム");
            Add("Bass", "低音", "Bass", "ベース");
            Add("Instruments", "乐器", "Instrumente", "楽器");
            Add("No song selected", "未选择歌曲", "Kein Song ausgewählt", "曲が選択されていません");
            Add("Ready", "就绪", "Bereit", "準備完了");
            Add("Queued", "排队中", "In Warteschlange", "待機中");
            Add("Processing", "处理中", "Wird verarbeitet", "処理中");
            Add("Failed", "失败", "Fehlgeschlagen", "失敗");
            Add("Preparing the local separation engine for your first song… This might take several minutes.", "正在为第一首歌曲准备本地音轨分离引擎……这可能需要几分钟。", "Die lokale Stem-Trennung wird für deinen ersten Song vorbereitet … Das kann einige Minuten dauern.", "最初の曲のためにローカル音源分離エンジンを準備しています…数分かかる場合があります。");
            Add("The first song initializes the bundled model. This might take several minutes. The application will unlock when it is ready.", "第一首歌曲需要初始化内置模型。这可能需要几分钟。准备完成后，应用会自动解锁。", "Beim ersten Song wird das mitgelieferte Modell initialisiert. Das kann einige Minuten dauern. Sobald alles bereit ist, wird die App automatisch freigegeben.", "最初の曲では内蔵モデルを初期化します。数分かかる場合があります。準備が完了すると、アプリを操作できるようになります。");
            Add("The voice stays near the listener while the supporting sounds move gently behind it.", "人声靠近听者，伴奏在后方轻柔移动。", "Die Stimme bleibt nah, während Begleitklänge sanft dahinter wandern.", "ボーカルは近くに保ち、伴奏音は後方で穏やかに動きます。");
            Add("Voice, drums, bass and instruments begin with one smooth, beat-aware glow-stick gesture.", "人声、鼓、低音和乐器以平滑、感知节拍的荧光棒动作开始。", "Stimme, Drums, Bass und Instrumente starten mit einer sanften, taktbewussten Leuchtstab-Geste.", "ボーカル、ドラム、ベース、楽器が滑らかなビート連動のペンライト動作で始まります。");
            Add("The band traces broad, slow loops while the main melody remains easy to follow.", "乐队沿宽阔缓慢的环线移动，同时主旋律保持清晰。", "Die Band zieht weite, langsame Schleifen, während die Hauptmelodie klar bleibt.", "バンドは大きくゆっくり周回し、メインメロディは追いやすく保たれます。");
            // Matches the bare heading. The version with the separator and a section name is
            // handled by TranslatePrefixedValue.
            Add("CURRENT PERIOD", "当前段落", "AKTUELLER SONGTEIL", "再生中のパート");
            // The placeholder maps to itself, so the exact lookup succeeds and the section and
            // prefix stages are never tried.
            Add("--", "--", "--", "--");

            // Music section labels, keyed by their canonical English names.
            Add("Intro", "前奏", "Intro", "イントロ");
            // The section names in this group are the canonical keys produced by
            // TryLocalizeMusicSectionLabel. Renaming one here breaks that lookup.
            Add("Verse", "主歌", "Strophe", "Aメロ");
            Add("PreChorus", "预副歌", "Pre-Chorus", "Bメロ");
            // The hyphenated form matches displayed text directly, while "PreChorus" is the
            // normaliser's canonical key.
            Add("Pre-Chorus", "预副歌", "Pre-Chorus", "Bメロ");
            Add("Chorus", "副歌", "Refrain", "サビ");
            Add("Final Chorus", "最后副歌", "Letzter Refrain", "ラスサビ");
            Add("Bridge", "桥段", "Bridge", "Cメロ");
            Add("Rap", "说唱", "Rap", "ラップ");
            Add("Hook", "Hook", "Hook", "フック");
            Add("Instrumental", "间奏", "Instrumentalteil", "間奏");
            Add("Breakdown", "Breakdown", "Breakdown", "ブレイクダウン");
            Add("Build-up", "铺垫", "Build-up", "ビルドアップ");
            Add("Drop", "Drop", "Drop", "ドロップ");
            Add("Solo", "独奏", "Solo", "ソロ");
            Add("Outro", "尾奏", "Outro", "アウトロ");
            Add("Finale", "尾声", "Finale", "エンディング");
            // Also the target for "unknown" and "unlabeled" section names.
            Add("Unlabelled", "未标注", "Nicht erkannt", "未判定");
            Add("Silence", "静音段", "Stille", "無音");

            // Status prompts are matched whole, so any change to their English wording must be
            // made here as well.
            Add("Choose an idea, then listen and shape it.", "选择创意，然后试听并调整。", "Wähle eine Idee, hör rein und gestalte sie.", "アイデアを選び、聴きながら調整してください。");
            Add("Choose an idea now, or add a song first.", "现在选择创意，或先添加歌曲。", "Wähle eine Idee oder füge zuerst einen Song hinzu.", "アイデアを選ぶか、先に曲を追加してください。");
            Add("Press Play and shape what you hear.", "点击播放，然后调整听到的效果。", "Drück auf Play und gestalte, was du hörst.", "再生して、聴こえる音を調整してください。");
            Add("Add a song when you are ready to hear your idea.", "准备好试听创意时，请添加歌曲。", "Füge einen Song hinzu, sobald du deine Idee hören möchtest.", "アイデアを聴く準備ができたら曲を追加してください。");
            Add("Advanced authoring is open. Your beginner settings are preserved.", "高级编辑已打开。简易模式设置已保留。", "Die erweiterte Bearbeitung ist offen. Deine Einstellungen bleiben erhalten.", "詳細設定を開きました。シンプル設定は保持されています。");
            Add("Import a song before starting playback.", "播放前请先导入歌曲。", "Importiere zuerst einen Song.", "再生前に曲を読み込んでください。");
            Add("Authoring controls reset. Import a song to begin.", "编辑控件已重置。请导入歌曲以开始。", "Steuerung zurückgesetzt. Importiere einen Song, um loszulegen.", "設定をリセットしました。曲を読み込んで開始してください。");
        }
    }
}
