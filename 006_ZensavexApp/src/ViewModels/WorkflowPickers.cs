namespace Zensavex.App.ViewModels;

/// <summary>One row of the workflow start picker: the registry id behind the shown name.</summary>
public sealed record WorkflowStartChoice(string Id, string Name)
{
  /// <summary>
  /// The picker shows Name while the record still carries Id.
  /// </summary>
  public override string ToString() => Name;
}

/// <summary>One row of the run history's grouping dropdown.</summary>
public sealed record WorkflowRunsFilterChoice(string Id, string Name)
{
  /// <summary>The grouping's suffixed automation id.</summary>
  public string AutomationId => "WorkflowRunsFilterTo-" + Id;

  /// <summary>
  /// The dropdown shows Name; the Id builds the AutomationId.
  /// </summary>
  public override string ToString() => Name;
}
