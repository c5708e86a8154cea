/*
 * Backs a settings screen for an ordered list of rewrite actions, where the user adds actions from
 * scratch or from a catalog of examples, edits or deletes them through the window manager,
 * reorders them, toggles them on and off, and imports or exports them as a stream.
 * ActionsSettingsViewModel owns both the RewriteSettings.Actions list and an observable collection
 * of item view models. Each item wraps the same RewriteAction object and calls back into the
 * parent through delegates to edit, move and persist. After changes to membership or position,
 * NormalizeOrdering rebuilds the settings list from the UI collection, the persist delegate runs,
 * and (except after a move) RefreshActionState updates the example flags and empty-state
 * properties.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Talrelix.Core.Localization;
using Talrelix.Core.Models;
using Talrelix.Core.Services;
using Talrelix.Desktop.Services;

namespace Talrelix.Desktop.ViewModels;

/// <summary>
/// Pairs an enum value with a display name, and ToString returns that name so any text formatting
/// of the option shows it instead of the record's generated form.
/// </summary>
public sealed record RewriteActionTypeOption(RewriteActionType Value, string Name)
{
    public override string ToString() => Name;
}

public sealed record ActionExecutionModeOption(ActionExecutionMode Value, string Name)
{
    public override string ToString() => Name;
}

/// <summary>
/// One catalog example, whose IsAdded flag both disables its add command and switches the button
/// text; the add delegate comes from the parent.
/// </summary>
public sealed class ActionExampleItemViewModel : ViewModelBase
{
    private readonly Func<ActionExampleItemViewModel, Task> _addAsync;
    private bool _isAdded;

    public ActionExampleItemViewModel(
        RewriteActionExample example,
        bool isAdded,
        Func<ActionExampleItemViewModel, Task> addAsync)
    {
        Example = example;
        _isAdded = isAdded;
        _addAsync = addAsync;
        // The CanExecute check reads IsAdded, so the command is disabled once the example exists
        // in the settings.
        AddCommand = new AsyncRelayCommand(() => _addAsync(this), () => !IsAdded);
    }

    public RewriteActionExample Example { get; }
    public string Name => Example.Name;
    public string Summary => Example.Prompt;

    public bool IsAdded
    {
        get => _isAdded;
        set
        {
            // SetProperty returns false when the value is unchanged, so the button text and
            // command notifications fire only on a real change.
            if (!SetProperty(ref _isAdded, value))
            {
                return;
            }

            OnPropertyChanged(nameof(ButtonText));
            AddCommand.NotifyCanExecuteChanged();
        }
    }

    public string ButtonText => IsAdded
        ? AppLocalizer.Get("Common_Added")
        : AppLocalizer.Get("Common_Add");

    public IAsyncRelayCommand AddCommand { get; }
}

public sealed partial class ActionSettingsItemViewModel : ViewModelBase
{
    /// <summary>
    /// This is the same RewriteAction instance held in the parent's settings list, so edits are
    /// made in place and both lists keep the reference.
    /// </summary>
    private readonly RewriteAction _action;
    private readonly Func<Task> _persistAsync;
    private readonly Func<ActionSettingsItemViewModel, Task> _editAsync;
    private readonly Func<ActionSettingsItemViewModel, ActionSettingsItemViewModel, bool, Task> _moveAsync;
    /// <summary>
    /// Set only while Apply runs, so that the IsEnabled change hook skips persisting; EditAsync
    /// persists once after Apply returns.
    /// </summary>
    private bool _isApplyingUpdate;

    [ObservableProperty]
    private bool isEnabled;

    public ActionSettingsItemViewModel(
        RewriteAction action,
        Func<Task> persistAsync,
        Func<ActionSettingsItemViewModel, Task> editAsync,
        Func<ActionSettingsItemViewModel, ActionSettingsItemViewModel, bool, Task> moveAsync)
    {
        _action = action;
        _persistAsync = persistAsync;
        _editAsync = editAsync;
        _moveAsync = moveAsync;
        // Writes the backing field directly, so the generated change hook does not run during
        // construction and nothing is persisted.
        isEnabled = action.IsEnabled;
        EditCommand = new AsyncRelayCommand(() => _editAsync(this));
    }

    public RewriteAction Action => _action;
    public string Name => RewriteActionExampleCatalog.GetLocalizedName(_action);
    public string Summary => RewriteActionDisplay.GetSummary(_action);
    public string ModeLabel => RewriteActionDisplay.GetModeLabel(_action);
    public IAsyncRelayCommand EditCommand { get; }

    /// <summary>
    /// Forwards to the parent's MoveAsync, where insertAfter decides whether this item lands after
    /// or before the target.
    /// </summary>
    public Task MoveToAsync(ActionSettingsItemViewModel target, bool insertAfter)
    {
        ArgumentNullException.ThrowIfNull(target);
        return _moveAsync(this, target, insertAfter);
    }

    public void Apply(RewriteAction updatedAction)
    {
        ArgumentNullException.ThrowIfNull(updatedAction);
        // Apply copies fields onto an existing object, so a different ID would silently turn this
        // item into another action.
        if (updatedAction.Id != _action.Id)
        {
            throw new InvalidOperationException("An edited action must preserve its ID.");
        }

        _action.Name = updatedAction.Name;
        _action.Prompt = updatedAction.Prompt;
        _action.Type = updatedAction.Type;
        // The password options are rebuilt as a new object, so this action does not share that
        // instance with the editor's result.
        _action.PasswordOptions = updatedAction.PasswordOptions is null
            ? null
            : new SecurePasswordOptions
            {
                Length = updatedAction.PasswordOptions.Length,
                SpecialCharacters = updatedAction.PasswordOptions.SpecialCharacters,
            };
        _action.ExecutionMode = updatedAction.ExecutionMode;
        _action.IconKey = updatedAction.IconKey;
        _action.IsEnabled = updatedAction.IsEnabled;
        _isApplyingUpdate = true;
        try
        {
            IsEnabled = updatedAction.IsEnabled;
        }
        finally
        {
            _isApplyingUpdate = false;
        }

        // These three properties are computed from the action, so they must be raised by hand
        // after its fields change.
        OnPropertyChanged(nameof(Name));
        OnPropertyChanged(nameof(Summary));
        OnPropertyChanged(nameof(ModeLabel));
    }

    /// <summary>
    /// The caller discards this task, so the persist runs without being awaited by the toggle.
    /// </summary>
    private async Task PersistSafelyAsync() => await _persistAsync().ConfigureAwait(true);

    /// <summary>
    /// The model's IsEnabled always follows the toggle, but a persist starts only for user changes
    /// and not for changes made by Apply.
    /// </summary>
    partial void OnIsEnabledChanged(bool value)
    {
        _action.IsEnabled = value;
        if (!_isApplyingUpdate)
        {
            _ = PersistSafelyAsync();
        }
    }
}

public sealed partial class ActionsSettingsViewModel : ViewModelBase
{
    private readonly RewriteSettings _settings;
    private readonly IWindowManager _windowManager;
    private readonly Func<Task> _persistAsync;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasTransferStatusMessage))]
    private string transferStatusMessage;

    public ActionsSettingsViewModel(
        RewriteSettings settings,
        IWindowManager windowManager,
        Func<Task> persistAsync)
    {
        _settings = settings;
        _windowManager = windowManager;
        _persistAsync = persistAsync;
        // Items are sorted by Order at startup, but the settings list itself is only reordered the
        // first time NormalizeOrdering runs.
        Actions = new ObservableCollection<ActionSettingsItemViewModel>(settings.Actions
            .OrderBy(static action => action.Order)
            .Select(CreateItem));
        // Each example starts as added when an action with the same Id is already in the settings.
        Examples = new ObservableCollection<ActionExampleItemViewModel>(RewriteActionExampleCatalog.All
            .Select(CreateExampleItem));
        AddCommand = new AsyncRelayCommand(AddAsync);
        PreviewCommand = new AsyncRelayCommand(PreviewAsync);
    }

    public ObservableCollection<ActionSettingsItemViewModel> Actions { get; }
    public ObservableCollection<ActionExampleItemViewModel> Examples { get; }
    public bool HasActions => Actions.Count > 0;
    public bool HasNoActions => !HasActions;
    public bool HasTransferStatusMessage => !string.IsNullOrWhiteSpace(TransferStatusMessage);
    public IAsyncRelayCommand AddCommand { get; }
    public IAsyncRelayCommand PreviewCommand { get; }

    public async Task ExportAsync(Stream destination, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(destination);

        // A seekable stream is truncated first, so a shorter export leaves no trailing bytes from
        // earlier content; a non-seekable stream is written as it is.
        if (destination.CanSeek)
        {
            destination.SetLength(0);
            destination.Position = 0;
        }

        await RewriteActionsFileSerializer.WriteAsync(
                destination,
                _settings.Actions,
                cancellationToken)
            .ConfigureAwait(true);
        TransferStatusMessage = _settings.Actions.Count == 1
            ? AppLocalizer.Get("Actions_ExportCompleteOne")
            : AppLocalizer.Format("Actions_ExportCompleteMany", _settings.Actions.Count);
    }

    public async Task ImportAsync(Stream source, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(source);

        var importedActions = await RewriteActionsFileSerializer
            .ReadAsync(source, cancellationToken)
            .ConfigureAwait(true);
        // HashSet.Add returns false for an Id already seen, so this filter drops both actions
        // already in the settings and repeats within the file; existing {A} with imported [A, B,
        // B] yields [B].
        var existingIds = _settings.Actions.Select(static action => action.Id).ToHashSet();
        var newActions = importedActions
            .Where(action => existingIds.Add(action.Id))
            .ToArray();

        // When nothing is new, only the status message changes and nothing is persisted.
        if (newActions.Length == 0)
        {
            TransferStatusMessage = AppLocalizer.Get("Actions_ImportNoNewActions");
            return;
        }

        foreach (var action in newActions)
        {
            // This Order value is provisional; NormalizeOrdering below rewrites every Order from
            // the display order.
            action.Order = _settings.Actions.Count;
            _settings.Actions.Add(action);
            Actions.Add(CreateItem(action));
        }

        NormalizeOrdering();
        await _persistAsync().ConfigureAwait(true);
        RefreshActionState();
        TransferStatusMessage = newActions.Length == 1
            ? AppLocalizer.Get("Actions_ImportCompleteOne")
            : AppLocalizer.Format("Actions_ImportCompleteMany", newActions.Length);
    }

    public void ReportImportFailure(Exception exception)
    {
        ArgumentNullException.ThrowIfNull(exception);
        // Shows the exception message from a failed import that the caller passes in;
        // ReportExportFailure does the same for exports.
        TransferStatusMessage = AppLocalizer.Format("Actions_ImportFailed", exception.Message);
    }

    public void ReportExportFailure(Exception exception)
    {
        ArgumentNullException.ThrowIfNull(exception);
        TransferStatusMessage = AppLocalizer.Format("Actions_ExportFailed", exception.Message);
    }

    private ActionSettingsItemViewModel CreateItem(RewriteAction action) =>
        new(action, _persistAsync, EditAsync, MoveAsync);

    private ActionExampleItemViewModel CreateExampleItem(RewriteActionExample example) =>
        new(
            example,
            _settings.Actions.Any(action => action.Id == example.Id),
            AddExampleAsync);

    private async Task AddAsync()
    {
        // Passing null asks the editor for a new action, and a null result or null Action means
        // the user cancelled.
        var action = (await _windowManager.ShowActionEditorAsync(null)
                .ConfigureAwait(true))
            ?.Action;
        if (action is null)
        {
            return;
        }

        action.Order = _settings.Actions.Count;
        _settings.Actions.Add(action);
        Actions.Add(CreateItem(action));
        NormalizeOrdering();
        await _persistAsync().ConfigureAwait(true);
        RefreshActionState();
    }

    private async Task AddExampleAsync(ActionExampleItemViewModel item)
    {
        // If the example is already present, no second copy is added and only the flags are
        // refreshed so its button shows it as added.
        if (_settings.Actions.Any(action => action.Id == item.Example.Id))
        {
            RefreshActionState();
            return;
        }

        var action = item.Example.CreateAction(_settings.Actions.Count);
        _settings.Actions.Add(action);
        Actions.Add(CreateItem(action));
        NormalizeOrdering();
        await _persistAsync().ConfigureAwait(true);
        RefreshActionState();
    }

    private async Task EditAsync(ActionSettingsItemViewModel item)
    {
        // The editor receives the value from CreateLocalizedCopy, not item.Action, so the stored
        // action changes only through Apply or removal below.
        var editedAction = RewriteActionExampleCatalog.CreateLocalizedCopy(item.Action);
        var result = await _windowManager.ShowActionEditorAsync(editedAction).ConfigureAwait(true);
        if (result is null)
        {
            return;
        }

        if (result.IsDeleted)
        {
            _settings.Actions.Remove(item.Action);
            Actions.Remove(item);
            NormalizeOrdering();
        }
        else if (result.Action is not null)
        {
            item.Apply(result.Action);
        }

        // This persist also runs when the result is neither deleted nor carries an action.
        await _persistAsync().ConfigureAwait(true);
        RefreshActionState();
    }

    private async Task MoveAsync(
        ActionSettingsItemViewModel item,
        ActionSettingsItemViewModel target,
        bool insertAfter)
    {
        // For [A, B, C, D], moving A after C gives source 0 and destination 2, then 3 for after,
        // then 2 because removing A shifts later items left, giving [B, C, A, D].
        var sourceIndex = Actions.IndexOf(item);
        var destinationIndex = Actions.IndexOf(target);
        if (sourceIndex < 0 || destinationIndex < 0 || ReferenceEquals(item, target))
        {
            return;
        }

        if (insertAfter)
        {
            destinationIndex++;
        }

        if (sourceIndex < destinationIndex)
        {
            destinationIndex--;
        }

        // Dropping an item just before its successor or just after its predecessor resolves to its
        // current index, so nothing moves and nothing is persisted.
        if (sourceIndex == destinationIndex)
        {
            return;
        }

        Actions.RemoveAt(sourceIndex);
        Actions.Insert(destinationIndex, item);
        NormalizeOrdering();
        await _persistAsync().ConfigureAwait(true);
    }

    private async Task PreviewAsync()
    {
        await _persistAsync().ConfigureAwait(true);
        // The popup opens only after the persist delegate completes.
        await _windowManager.ShowPopupAsync(null, null, true).ConfigureAwait(true);
    }

    /// <summary>
    /// The UI collection decides the order: the settings list is rebuilt from it with Order equal
    /// to the index, so any action in the settings but not in Actions is dropped.
    /// </summary>
    private void NormalizeOrdering()
    {
        var actions = Actions.Select(static item => item.Action).ToArray();
        _settings.Actions.Clear();
        for (var index = 0; index < actions.Length; index++)
        {
            actions[index].Order = index;
            _settings.Actions.Add(actions[index]);
        }
    }

    /// <summary>
    /// Recomputes each example's IsAdded from the settings and raises the empty-state properties,
    /// because Count changes on the collection do not notify HasActions.
    /// </summary>
    private void RefreshActionState()
    {
        foreach (var example in Examples)
        {
            example.IsAdded = _settings.Actions.Any(action => action.Id == example.Example.Id);
        }

        OnPropertyChanged(nameof(HasActions));
        OnPropertyChanged(nameof(HasNoActions));
    }
}
