/*
 * Drives a popup that lists enabled rewrite actions from saved settings, filters them by search
 * text, and lets the user pick one by arrow-key selection, a numbered shortcut, a click, or a
 * free-form one-time prompt. LoadAsync must run first. It fills a private list of loaded actions,
 * and RefreshVisibleActions rebuilds the bound Actions collection from that list whenever the
 * search text changes. Every way of choosing an action ends in Select, which writes the current
 * execution-mode override onto the action and raises ActionSelected for the host to run it. The
 * custom prompt draft survives a reload only after PreserveCustomPromptDraft is called.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Talrelix.Core.Abstractions;
using Talrelix.Core.Localization;
using Talrelix.Core.Models;
using Talrelix.Core.Services;
using Talrelix.Desktop.Services;
using CommunityToolkit.Mvvm.Input;

namespace Talrelix.Desktop.ViewModels;

public sealed partial class RewritePopupViewModel : ViewModelBase
{
    /// <summary>
    /// The limit includes the trailing ellipsis, so longer text becomes 179 characters plus "…".
    /// </summary>
    private const int SelectedTextPreviewLength = 180;

    private readonly ISettingsStore _settingsStore;
    /// <summary>
    /// Enabled actions from the last LoadAsync, already filtered and ordered; searching narrows
    /// this list and does not reload settings.
    /// </summary>
    private readonly List<RewriteAction> _loadedActions = [];
    /// <summary>
    /// When true, LoadAsync keeps the custom prompt text and its expanded state instead of clearing
    /// them.
    /// </summary>
    private bool _preserveCustomPromptDraft;

    /// <summary>
    /// -1 means nothing is selected; RefreshVisibleActions sets it to 0 whenever at least one
    /// action is visible.
    /// </summary>
    [ObservableProperty] private int selectedIndex = -1;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelectedText))]
    private string selectedTextPreview = string.Empty;
    [ObservableProperty] private string selectedTextCountLabel = string.Empty;
    [ObservableProperty] private string activeProviderLabel = string.Empty;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSearchText))]
    private string searchText = string.Empty;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanSubmitCustomPrompt))]
    private string customPrompt = string.Empty;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCustomPromptCollapsed))]
    [NotifyPropertyChangedFor(nameof(CanSubmitCustomPrompt))]
    private bool isCustomPromptExpanded;
    /// <summary>
    /// Index 0 of ExecutionModeOverrides has a null Value, meaning each action keeps its own mode.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasExecutionModeOverride))]
    [NotifyPropertyChangedFor(nameof(CustomPromptBehaviorLabel))]
    private PopupExecutionModeOption selectedExecutionModeOverride;

    public RewritePopupViewModel(
        ISettingsStore settingsStore,
        ApplicationViewModel? cloudUsageSource = null,
        AppUpdateCoordinator? appUpdate = null)
    {
        _settingsStore = settingsStore;
        CloudUsageSource = cloudUsageSource;
        AppUpdate = appUpdate;
        NewActionCommand = new RelayCommand(() => NewActionRequested?.Invoke(this, EventArgs.Empty));
        SubmitCustomPromptCommand = new RelayCommand(SubmitCustomPrompt, () => CanSubmitCustomPrompt);
        ToggleCustomPromptCommand = new RelayCommand(() => IsCustomPromptExpanded = !IsCustomPromptExpanded);
        // Property initializers run before the constructor body, so ExecutionModeOverrides is
        // already filled here.
        SelectedExecutionModeOverride = ExecutionModeOverrides[0];
    }

    public ObservableCollection<PopupActionItemViewModel> Actions { get; } = [];
    public ApplicationViewModel? CloudUsageSource { get; }
    public AppUpdateCoordinator? AppUpdate { get; }
    public IRelayCommand NewActionCommand { get; }
    public IRelayCommand SubmitCustomPromptCommand { get; }
    public IRelayCommand ToggleCustomPromptCommand { get; }
    public bool HasSelectedText => !string.IsNullOrEmpty(SelectedTextPreview);
    public bool HasSearchText => !string.IsNullOrWhiteSpace(SearchText);
    /// <summary>
    /// This property is not raised automatically; RefreshVisibleActions raises it after rebuilding
    /// Actions.
    /// </summary>
    public bool HasNoMatchingActions => HasSearchText && Actions.Count == 0;
    /// <summary>
    /// Both inputs raise NotifyCanExecuteChanged through the partial change handlers at the end of
    /// the class.
    /// </summary>
    public bool CanSubmitCustomPrompt => IsCustomPromptExpanded && !string.IsNullOrWhiteSpace(CustomPrompt);
    public bool IsCustomPromptCollapsed => !IsCustomPromptExpanded;

    public IReadOnlyList<PopupExecutionModeOption> ExecutionModeOverrides { get; } =
    [
        new(null, AppLocalizer.Get("Popup_DefaultBehavior")),
        new(ActionExecutionMode.TransformSelection, AppLocalizer.Get("Action_ReplaceSelection")),
        new(ActionExecutionMode.GenerateAndInsert, AppLocalizer.Get("Action_InsertAtCursor")),
        new(ActionExecutionMode.GenerateAndCopy, AppLocalizer.Get("Action_CopyToClipboard")),
        new(ActionExecutionMode.ShowResponse, AppLocalizer.Get("Action_ShowResponse"))
    ];

    public bool HasExecutionModeOverride => SelectedExecutionModeOverride?.Value is not null;

    /// <summary>
    /// With no override, the label names the show-response behavior, which matches the mode
    /// SubmitCustomPrompt gives its action.
    /// </summary>
    public string CustomPromptBehaviorLabel => AppLocalizer.Format(
        "Popup_CustomPromptBehavior",
        SelectedExecutionModeOverride?.Value is null ? AppLocalizer.Get("Action_ShowResponse") : SelectedExecutionModeOverride.Name);

    public event EventHandler<RewriteAction>? ActionSelected;
    public event EventHandler? NewActionRequested;

    public async Task LoadAsync(string? selectedText = null, bool includeAllActions = false)
    {
        SelectedTextPreview = CreatePreview(selectedText);
        // This uses the raw length, so whitespace-only text still gets a count even though its
        // preview is empty.
        SelectedTextCountLabel = string.IsNullOrEmpty(selectedText)
            ? string.Empty
            : AppLocalizer.Format("Popup_CharacterCount", selectedText.Length);
        var settings = await _settingsStore.LoadAsync();
        ActiveProviderLabel = AppLocalizer.Format("Popup_ActiveProvider", AiProviderDisplay.Describe(settings.AiProvider.ProviderId, settings.AiProvider.Model));

        _loadedActions.Clear();
        var hasSelectedText = !string.IsNullOrWhiteSpace(selectedText);
        // TransformSelection actions are hidden unless there is non-whitespace selected text or
        // includeAllActions is true.
        foreach (var action in settings.Actions
            .Where(action => action.IsEnabled && (includeAllActions || hasSelectedText || action.ExecutionMode != ActionExecutionMode.TransformSelection))
            .OrderBy(action => action.Order))
        {
            _loadedActions.Add(RewriteActionExampleCatalog.CreateLocalizedCopy(action));
        }
        // If SearchText is already empty, no change handler fires, so the explicit refresh below
        // is still needed.
        SearchText = string.Empty;
        if (!_preserveCustomPromptDraft)
        {
            ResetCustomPromptDraft();
        }
        // The override is reset on every load, even when the prompt draft is kept.
        SelectedExecutionModeOverride = ExecutionModeOverrides[0];

        RefreshVisibleActions();
    }

    /// <summary>
    /// The flag stays set until ClearCustomPromptDraft runs, and expanding the panel keeps the kept
    /// draft visible.
    /// </summary>
    public void PreserveCustomPromptDraft()
    {
        _preserveCustomPromptDraft = true;
        IsCustomPromptExpanded = true;
    }

    public void ClearCustomPromptDraft()
    {
        _preserveCustomPromptDraft = false;
        ResetCustomPromptDraft();
    }

    /// <summary>
    /// Selection wraps around. With 3 actions, index 0 with offset -1 gives (0-1+3)%3 = 2, and
    /// index 2 with offset +1 gives 0.
    /// </summary>
    public void MoveSelection(int offset)
    {
        if (Actions.Count == 0)
            { SelectedIndex = -1; return; }
        SelectedIndex = (SelectedIndex + offset + Actions.Count) % Actions.Count;
    }

    public void ExecuteSelected()
    {
        if (SelectedIndex >= 0 && SelectedIndex < Actions.Count)
            Select(Actions[SelectedIndex].Action);
    }

    /// <summary>
    /// Shortcuts are 1-based over the visible, filtered list: 1 picks Actions[0], and out-of-range
    /// numbers return false.
    /// </summary>
    public bool ExecuteShortcut(int shortcutNumber)
    {
        var index = shortcutNumber - 1;
        if (index < 0 || index >= Actions.Count) return false;
        Select(Actions[index].Action);
        return true;
    }

    /// <summary>
    /// The text is checked again here because the method is public and can be called without going
    /// through the command's CanExecute.
    /// </summary>
    public void SubmitCustomPrompt()
    {
        var prompt = CustomPrompt.Trim();
        if (prompt.Length == 0)
        {
            return;
        }

        Select(new RewriteAction
        {
            Id = Guid.NewGuid(),
            Name = AppLocalizer.Get("Popup_CustomPromptActionName"),
            Prompt = prompt,
            Type = RewriteActionType.Ai,
            ExecutionMode = ActionExecutionMode.ShowResponse,
            IsOneTimePrompt = true
        });
    }

    /// <summary>
    /// The override is always assigned, so choosing the default (null) overwrites any override an
    /// earlier pick left on the same action object.
    /// </summary>
    private void Select(RewriteAction action)
    {
        action.ExecutionModeOverride = SelectedExecutionModeOverride?.Value;
        ActionSelected?.Invoke(this, action);
    }

    private void RefreshVisibleActions()
    {
        // Matching is a case-insensitive substring test on the name or the summary, so "fix"
        // matches "Fix grammar".
        var query = SearchText.Trim();
        IEnumerable<RewriteAction> actions = string.IsNullOrEmpty(query)
            ? _loadedActions
            : _loadedActions.Where(action =>
                action.Name.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                RewriteActionDisplay.GetSummary(action).Contains(query, StringComparison.OrdinalIgnoreCase));

        Actions.Clear();
        // Numbering restarts at 1 for the filtered list, so shortcut numbers follow what is shown.
        var index = 1;
        foreach (var action in actions)
        {
            Actions.Add(new PopupActionItemViewModel(action, index, Select));
            index++;
        }
        SelectedIndex = Actions.Count > 0 ? 0 : -1;
        // HasNoMatchingActions depends on Actions.Count, which no generated notification covers.
        OnPropertyChanged(nameof(HasNoMatchingActions));
    }

    private void ResetCustomPromptDraft()
    {
        CustomPrompt = string.Empty;
        IsCustomPromptExpanded = false;
    }

    private static string CreatePreview(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return string.Empty;
        // Splitting on a null separator splits on any whitespace, and dropping empty entries turns
        // runs of spaces or newlines into single spaces: "a\n\n  b" becomes "a b".
        var normalized = string.Join(' ', text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        // A 200-character normalized string becomes its first 179 characters plus "…", 180 in
        // total.
        return normalized.Length <= SelectedTextPreviewLength
            ? normalized
            : normalized[..(SelectedTextPreviewLength - 1)] + "…";
    }

    /// <summary>
    /// This also fires on LoadAsync's reset when the old text was not empty.
    /// </summary>
    partial void OnSearchTextChanged(string value) => RefreshVisibleActions();

    /// <summary>
    /// The command's CanExecute reads CustomPrompt, so the command must be told when it changes.
    /// </summary>
    partial void OnCustomPromptChanged(string value) => SubmitCustomPromptCommand.NotifyCanExecuteChanged();

    partial void OnIsCustomPromptExpandedChanged(bool value) => SubmitCustomPromptCommand.NotifyCanExecuteChanged();
}

/// <summary>
/// ToString returns Name, so a control that shows the item through ToString displays its localized
/// label.
/// </summary>
public sealed record PopupExecutionModeOption(ActionExecutionMode? Value, string Name)
{
    public override string ToString() => Name;
}
