/*
 * Builds the Avalonia data templates that the workflow inspector view uses to render problem
 * entries and field editors. Each template ignores the item it is handed and creates a new
 * control. That control's bindings then resolve against its data context, which holds the problem
 * or field view model. Field editors are looked up by a string kind, with each kind mapped to one
 * builder method.
 */
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Zensavex.App.ViewModels;

namespace Zensavex.App.Views
{
    public partial class WorkflowInspectorView : UserControl
    {
        /// <summary>
        /// Creates a detached text block whose content, warning styling and automation identifier
        /// all come from bindings, so it shows nothing until a data context supplies Message,
        /// IsWarning and AutomationId.
        /// </summary>
        private static TextBlock BuildProblemText()
        {
            var text = new TextBlock();
            text.Classes.Add("workflow-inspector-error");
            // Adds or removes the "warn" class as IsWarning changes, so warning rows can be styled
            // apart from error rows.
            text.BindClass("warn", new Binding("IsWarning"), null);
            text.Bind(TextBlock.TextProperty, new Binding("Message"));
            text.Bind(AutomationProperties.AutomationIdProperty, new Binding("AutomationId"));
            return text;
        }

        private static IDataTemplate CreateProblemTemplate()
        {
            // The typed template only matches items that are problem view models; the discarded
            // parameters mean each match builds an identical fresh text block.
            return new FuncDataTemplate<WorkflowInspectorProblemViewModel>((_, _) => BuildProblemText());
        }

        /// <summary>
        /// Returns a new template set on every call, so templates are not shared between callers.
        /// </summary>
        private WorkflowInspectorFieldTemplates CreateFieldTemplates()
        {
            var fieldTemplates = new WorkflowInspectorFieldTemplates();
            var templates = fieldTemplates.Templates;
            // Text, Multiline, Expression, Suggest and Number all accept the same text field view
            // model type, so only the string key tells these editors apart.
            templates.Add("Text", new FuncDataTemplate<WorkflowInspectorTextFieldViewModel>((_, _) => BuildTextFieldEditor()));
            templates.Add("Multiline", new FuncDataTemplate<WorkflowInspectorTextFieldViewModel>((_, _) => BuildMultilineFieldEditor()));
            templates.Add("Expression", new FuncDataTemplate<WorkflowInspectorTextFieldViewModel>((_, _) => BuildExpressionFieldEditor()));
            templates.Add("Suggest", new FuncDataTemplate<WorkflowInspectorTextFieldViewModel>((_, _) => BuildSuggestFieldEditor()));
            templates.Add("Number", new FuncDataTemplate<WorkflowInspectorTextFieldViewModel>((_, _) => BuildNumberFieldEditor()));
            // Select, NodeReference and Segment likewise share the choice field view model type
            // and differ only by key.
            templates.Add("Select", new FuncDataTemplate<WorkflowInspectorChoiceFieldViewModel>((_, _) => BuildSelectFieldEditor()));
            templates.Add("NodeReference", new FuncDataTemplate<WorkflowInspectorChoiceFieldViewModel>((_, _) => BuildNodeReferenceFieldEditor()));
            templates.Add("Segment", new FuncDataTemplate<WorkflowInspectorChoiceFieldViewModel>((_, _) => BuildSegmentFieldEditor()));
            templates.Add("Toggle", new FuncDataTemplate<WorkflowInspectorToggleFieldViewModel>((_, _) => BuildToggleFieldEditor()));
            templates.Add("Duration", new FuncDataTemplate<WorkflowInspectorDurationFieldViewModel>((_, _) => BuildDurationFieldEditor()));
            templates.Add("Note", new FuncDataTemplate<WorkflowInspectorNoteFieldViewModel>((_, _) => BuildNoteFieldEditor()));
            templates.Add("Target", new FuncDataTemplate<WorkflowInspectorTargetFieldViewModel>((_, _) => BuildTargetFieldEditor()));
            templates.Add("Chips", new FuncDataTemplate<WorkflowInspectorChipsFieldViewModel>((_, _) => BuildChipsFieldEditor()));
            templates.Add("Pairs", new FuncDataTemplate<WorkflowInspectorPairsFieldViewModel>((_, _) => BuildPairsFieldEditor()));
            templates.Add("TypedPairs", new FuncDataTemplate<WorkflowInspectorTypedPairsFieldViewModel>((_, _) => BuildTypedPairsFieldEditor()));
            templates.Add("OptionLists", new FuncDataTemplate<WorkflowInspectorOptionListsFieldViewModel>((_, _) => BuildOptionListsFieldEditor()));
            templates.Add("Rows", new FuncDataTemplate<WorkflowInspectorRowsFieldViewModel>((_, _) => BuildRowsFieldEditor()));
            templates.Add("Branches", new FuncDataTemplate<WorkflowInspectorBranchesFieldViewModel>((_, _) => BuildBranchesFieldEditor()));
            templates.Add("References", new FuncDataTemplate<WorkflowInspectorReferencesFieldViewModel>((_, _) => BuildReferencesFieldEditor()));
            templates.Add("Pending", new FuncDataTemplate<WorkflowInspectorPendingFieldViewModel>((_, _) => BuildPendingFieldEditor()));
            // Every editor kind is registered before the set is returned.
            return fieldTemplates;
        }
    }
}
