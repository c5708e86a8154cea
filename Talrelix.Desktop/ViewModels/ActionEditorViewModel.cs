/*
 * Backs a form that creates a new RewriteAction or edits an existing one. The constructor copies
 * values from an optional source action into observable fields, or uses defaults when there is
 * none. TryBuildAction checks the form and produces a fresh RewriteAction, keeping the source's
 * Id, icon, enabled flag and order. A second flow sends the AI prompt to an optional improvement
 * service, which returns either clarification questions or a suggested prompt. Questions are
 * answered through ContinuePromptImprovementAsync, and a suggestion is copied into Prompt by
 * ApplyPromptSuggestion. Derived flags such as CanImprovePrompt stay current through
 * NotifyPropertyChangedFor attributes on the fields they read.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using Talrelix.Core.Localization;
using Talrelix.Core.Models;
using Talrelix.Core.Services;
using Talrelix.Desktop.Services;

namespace Talrelix.Desktop.ViewModels;

public sealed partial class ActionEditorViewModel : ViewModelBase
{
    /// <summary>
    /// Null means a new action is being created. When set, it drives IsEditing and supplies the
    /// identity fields that TryBuildAction carries over.
    /// </summary>
    private readonly RewriteAction? _source;
    /// <summary>
    /// When null, CanImprovePrompt stays false and RequestPromptImprovementAsync returns at once.
    /// </summary>
    private readonly IPromptImprovementService? _promptImprovementService;

    public ActionEditorViewModel(RewriteAction? source)
        : this(source, null)
    {
    }

    /// <summary>
    /// Assigning the lowercase backing fields skips the generated setters, so
    /// OnSelectedActionTypeChanged does not run while the form is being filled.
    /// </summary>
    public ActionEditorViewModel(RewriteAction? source, IPromptImprovementService? promptImprovementService)
    {
        _source = source;
        _promptImprovementService = promptImprovementService;
        name = source?.Name ?? string.Empty;
        prompt = source?.Prompt ?? string.Empty;
        // The ActionTypes and ExecutionModes initializers run before this body, so both lookups
        // can see every option. First throws if the source holds a value that has no matching
        // option.
        selectedActionType = ActionTypes.First(option => option.Value == (source?.Type ?? RewriteActionType.Ai));
        selectedExecutionMode = ExecutionModes.First(option => option.Value == (source?.ExecutionMode ?? ActionExecutionMode.TransformSelection));
        // A new action, or one without PasswordOptions, starts with a length of 24 and the default
        // special-character set.
        passwordLength = source?.PasswordOptions?.Length ?? 24;
        passwordSpecialCharacters = source?.PasswordOptions?.SpecialCharacters ?? "._-@%+=";
    }

    public string Title => IsEditing ? AppLocalizer.Get("Editor_EditTitle") : AppLocalizer.Get("Editor_NewTitle");
    public string SaveButtonText => IsEditing ? AppLocalizer.Get("Editor_SaveChanges") : AppLocalizer.Get("Editor_CreateAction");
    public bool IsEditing => _source is not null;
    public bool IsDeleteButtonVisible => IsEditing && !IsDeleteConfirmationVisible;
    public bool HasValidationMessage => !string.IsNullOrWhiteSpace(ValidationMessage);
    /// <summary>
    /// False while a request is running, or while questions or a suggestion are waiting. The user
    /// must therefore answer, apply or dismiss before starting another round.
    /// </summary>
    public bool CanImprovePrompt =>
        _promptImprovementService is not null &&
        !IsImprovingPrompt &&
        !HasClarificationQuestions &&
        !HasPromptSuggestion &&
        IsAiAction &&
        !string.IsNullOrWhiteSpace(Prompt);
    public string ImproveButtonText => IsImprovingPrompt ? AppLocalizer.Get("Editor_Improving") : AppLocalizer.Get("Editor_ImproveWithAI");
    public bool HasClarificationQuestions => ClarificationQuestions.Count > 0;

    /// <summary>
    /// Numbers the questions from 1. For example, ["Tone?", "Length?"] becomes "1. Tone?" and "2.
    /// Length?" on separate lines.
    /// </summary>
    public string ClarificationQuestionsText => string.Join(
        Environment.NewLine,
        ClarificationQuestions.Select((question, index) => $"{index + 1}. {question}"));

    public bool HasPromptSuggestion => !string.IsNullOrWhiteSpace(PromptSuggestion);
    public bool HasImprovementMessage => !string.IsNullOrWhiteSpace(ImprovementMessage);

    public IReadOnlyList<RewriteActionTypeOption> ActionTypes { get; } =
    [
        new(RewriteActionType.Ai, AppLocalizer.Get("Editor_TypeAI")),
        new(RewriteActionType.SecurePassword, AppLocalizer.Get("Editor_TypePassword")),
        new(RewriteActionType.Guid, AppLocalizer.Get("Editor_TypeGuid"))
    ];

    public IReadOnlyList<ActionExecutionModeOption> ExecutionModes { get; } =
    [
        new(ActionExecutionMode.TransformSelection, AppLocalizer.Get("Editor_ModeTransform")),
        new(ActionExecutionMode.GenerateAndInsert, AppLocalizer.Get("Editor_ModeGenerate")),
        new(ActionExecutionMode.GenerateAndCopy, AppLocalizer.Get("Editor_ModeCopy")),
        new(ActionExecutionMode.ShowResponse, AppLocalizer.Get("Editor_ModeShowResponse"))
    ];

    public bool IsAiAction => SelectedActionType.Value == RewriteActionType.Ai;
    public bool IsSecurePasswordAction => SelectedActionType.Value == RewriteActionType.SecurePassword;
    public bool IsGuidAction => SelectedActionType.Value == RewriteActionType.Guid;

    /// <summary>
    /// The setter maps the enum onto one of the four options. First throws for any value not in
    /// ExecutionModes.
    /// </summary>
    public ActionExecutionMode ExecutionMode
    {
        get => SelectedExecutionMode.Value;
        set => SelectedExecutionMode = ExecutionModes.First(option => option.Value == value);
    }

    /// <summary>
    /// Checks run in order: name, then prompt for AI actions only, then password options. The first
    /// failure sets ValidationMessage and returns false with a null action.
    /// </summary>
    public bool TryBuildAction([NotNullWhen(true)] out RewriteAction? action)
    {
        var name = Name.Trim();
        var prompt = Prompt.Trim();
        if (name.Length == 0)
        {
            ValidationMessage = AppLocalizer.Get("Editor_EnterName");
            action = null;
            return false;
        }

        if (IsAiAction && prompt.Length == 0)
        {
            ValidationMessage = AppLocalizer.Get("Editor_EnterInstructions");
            action = null;
            return false;
        }

        SecurePasswordOptions? passwordOptions = null;
        if (IsSecurePasswordAction)
        {
            // PasswordLength is a decimal, so a fractional value must be caught. For example, 12.5
            // truncates to 12, does not equal itself, and is rejected.
            var hasWholeNumberLength = PasswordLength == decimal.Truncate(PasswordLength);
            if (!hasWholeNumberLength || PasswordLength < NativeActionOutputGenerator.MinimumPasswordLength || PasswordLength > NativeActionOutputGenerator.MaximumPasswordLength)
            {
                ValidationMessage = AppLocalizer.Format("Editor_PasswordLengthValidation", NativeActionOutputGenerator.MinimumPasswordLength, NativeActionOutputGenerator.MaximumPasswordLength);
                action = null;
                return false;
            }

            // Repeated characters are collapsed so each appears once. For example, "..-@@" keeps
            // three characters.
            var specialCharacters = PasswordSpecialCharacters ?? string.Empty;
            passwordOptions = new SecurePasswordOptions
            {
                Length = decimal.ToInt32(PasswordLength),
                SpecialCharacters = new string(specialCharacters.Distinct().ToArray())
            };
            // Any further rules come from the generator, and its error text is shown unchanged.
            if (!NativeActionOutputGenerator.TryValidatePasswordOptions(passwordOptions, out var errorMessage))
            {
                ValidationMessage = errorMessage;
                action = null;
                return false;
            }
        }

        ValidationMessage = null;
        // Non-AI actions store an empty prompt and GenerateAndInsert, whatever mode is selected. A
        // new action gets a fresh Guid, is enabled and has order 0.
        action = new RewriteAction
        {
            Id = _source?.Id ?? Guid.NewGuid(),
            Name = name,
            Prompt = IsAiAction ? prompt : string.Empty,
            Type = SelectedActionType.Value,
            PasswordOptions = passwordOptions,
            ExecutionMode = IsAiAction ? SelectedExecutionMode.Value : ActionExecutionMode.GenerateAndInsert,
            IconKey = _source?.IconKey,
            IsEnabled = _source?.IsEnabled ?? true,
            Order = _source?.Order ?? 0
        };
        return true;
    }

    /// <summary>
    /// For an action that is still being created, this does nothing, because there is nothing saved
    /// to delete.
    /// </summary>
    public void RequestDelete()
    {
        if (IsEditing)
        {
            IsDeleteConfirmationVisible = true;
        }
    }

    public void CancelDelete() => IsDeleteConfirmationVisible = false;

    /// <summary>
    /// The first round sends no earlier questions and null answers.
    /// </summary>
    public Task ImprovePromptAsync() => RequestPromptImprovementAsync([], null);

    /// <summary>
    /// Only valid while questions are pending. Blank answers produce a prompt to answer instead of
    /// a request. Otherwise the current questions are sent back with the trimmed answers.
    /// </summary>
    public Task ContinuePromptImprovementAsync()
    {
        if (!HasClarificationQuestions)
        {
            return Task.CompletedTask;
        }
        if (string.IsNullOrWhiteSpace(ClarificationAnswers))
        {
            ImprovementMessage = AppLocalizer.Get("Editor_AnswerQuestions");
            return Task.CompletedTask;
        }
        return RequestPromptImprovementAsync(ClarificationQuestions, ClarificationAnswers.Trim());
    }

    public void ApplyPromptSuggestion()
    {
        if (!HasPromptSuggestion)
        {
            return;
        }

        // Clearing the suggestion and questions afterwards lets CanImprovePrompt become true again
        // for a new round.
        Prompt = PromptSuggestion!.Trim();
        ClearImprovementState();
        ImprovementMessage = AppLocalizer.Get("Editor_ImprovedApplied");
    }

    public void DismissPromptImprovement()
    {
        ClearImprovementState();
        ImprovementMessage = null;
    }

    /// <summary>
    /// The IsImprovingPrompt check stops a second request from starting while one is running.
    /// </summary>
    private async Task RequestPromptImprovementAsync(IReadOnlyList<string> previousQuestions, string? answers)
    {
        if (_promptImprovementService is null || IsImprovingPrompt)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(Prompt))
        {
            ImprovementMessage = AppLocalizer.Get("Editor_EnterBeforeImprove");
            return;
        }

        IsImprovingPrompt = true;
        ImprovementMessage = null;
        try
        {
            // ConfigureAwait(true) resumes on the captured context, so the property updates below
            // run on the same context that started the call.
            var result = await _promptImprovementService
                .ImproveAsync(Prompt.Trim(), ExecutionMode, previousQuestions, answers)
                .ConfigureAwait(true);
            // The response replaces any earlier questions and suggestion, and the answer box is
            // reset so the next round starts blank.
            ClarificationQuestions = result.ClarificationQuestions;
            ClarificationAnswers = string.Empty;
            PromptSuggestion = result.ImprovedPrompt;
            ImprovementMessage = result.NeedsClarification
                ? AppLocalizer.Get("Editor_ClarificationHelp")
                : AppLocalizer.Get("Editor_ReviewImproved");
        }
        catch (Exception exception)
        {
            // Any failure is reported through ImprovementMessage, and the questions and suggestion
            // from before the call are left as they were.
            ImprovementMessage = AppLocalizer.Format("Editor_ImprovementFailed", exception.Message);
        }
        finally
        {
            // Runs on both success and failure, so the button text and CanImprovePrompt return to
            // normal.
            IsImprovingPrompt = false;
        }
    }

    /// <summary>
    /// Leaves ImprovementMessage alone, so each caller sets the message it needs.
    /// </summary>
    private void ClearImprovementState()
    {
        ClarificationQuestions = [];
        ClarificationAnswers = string.Empty;
        PromptSuggestion = null;
    }

    [ObservableProperty]
    private string name;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsAiAction))]
    [NotifyPropertyChangedFor(nameof(IsSecurePasswordAction))]
    [NotifyPropertyChangedFor(nameof(IsGuidAction))]
    [NotifyPropertyChangedFor(nameof(CanImprovePrompt))]
    private RewriteActionTypeOption selectedActionType = null!;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanImprovePrompt))]
    private string prompt;
    [ObservableProperty]
    private ActionExecutionModeOption selectedExecutionMode = null!;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsDeleteButtonVisible))]
    private bool isDeleteConfirmationVisible;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasValidationMessage))]
    private string? validationMessage;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanImprovePrompt))]
    [NotifyPropertyChangedFor(nameof(ImproveButtonText))]
    private bool isImprovingPrompt;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasClarificationQuestions))]
    [NotifyPropertyChangedFor(nameof(ClarificationQuestionsText))]
    [NotifyPropertyChangedFor(nameof(CanImprovePrompt))]
    private IReadOnlyList<string> clarificationQuestions = [];
    [ObservableProperty]
    private string clarificationAnswers = string.Empty;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasPromptSuggestion))]
    [NotifyPropertyChangedFor(nameof(CanImprovePrompt))]
    private string? promptSuggestion;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasImprovementMessage))]
    private string? improvementMessage;
    [ObservableProperty]
    private decimal passwordLength;
    [ObservableProperty]
    private string passwordSpecialCharacters;

    /// <summary>
    /// Runs on every type change after construction. Non-AI types are forced to GenerateAndInsert,
    /// which matches what TryBuildAction stores. Improvement output and validation messages are
    /// cleared because they applied to the previous type.
    /// </summary>
    partial void OnSelectedActionTypeChanged(RewriteActionTypeOption value)
    {
        if (value.Value != RewriteActionType.Ai)
        {
            ExecutionMode = ActionExecutionMode.GenerateAndInsert;
        }
        ClearImprovementState();
        ImprovementMessage = null;
        ValidationMessage = null;
    }
}
