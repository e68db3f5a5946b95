namespace Zensavex.Application.Services;

/// <summary>
/// Pure static helpers used when building segments and when summarising sessions.
/// </summary>
public static class ClaudeTelemetryBuckets
{
	/// <summary>
	/// Classifies a request's attribution. Workflow id takes precedence — a request belongs to the
	/// workflow first and to the agent only second.
	///
	/// A request stamped with a workflow run id belongs to that workflow, whatever its
	/// <c>query_source</c> says. `local_workflow` carries no unique tag: its source is
	/// <c>repl_main_thread</c> exactly like the operator's own prompts, which is why the run id has to
	/// win. Keying only off the id is what keeps the scheduler — which stamps the same run with no
	/// <c>query_source</c> at all — and the agent's own
	/// workflow queries in one bucket.
	///
	/// Comparisons are ordinal: `agent:` is a wire contract emitted by the provider API, and culture-aware
	/// matching both misclassifies and allocates on a path that runs over every turn's requests.
	/// </summary>
	public static TelemetryBucket Classify(string? querySource, string? workflowRunId)
	{
		// Must stay first: workflow requests can carry the same query_source as the operator's
		// prompts, and this check alone keeps them out of Main.
		if (!string.IsNullOrEmpty(workflowRunId))
			return TelemetryBucket.Workflows;

		// A request with no source and no workflow id is counted as background spend, not dropped.
		if (querySource is null) return TelemetryBucket.Auxiliary;
		if (querySource.StartsWith("agent:", StringComparison.Ordinal)) return TelemetryBucket.Subagents;
		// A prefix match, so any source beginning with repl_main_thread counts as Main; "sdk" must
		// match exactly.
		if (querySource.StartsWith("repl_main_thread", StringComparison.Ordinal) || querySource == "sdk")
			return TelemetryBucket.Main;
		return TelemetryBucket.Auxiliary;    // compact, captioning, title, model-policy, …
	}

	/// <summary>
	/// Folds repeated rows of the same run into one, summing their tokens, cost and call counts and
	/// keeping the first name that is not null. Orchestrator workflows invoke the same parallel
	/// descriptions by index on every launch, so unmerged rows read as a duplicated list rather than
	/// four lanes.
	/// </summary>
	public static IReadOnlyList<ClaudeTelemetryRun> MergeRuns(IEnumerable<ClaudeTelemetryRun> runs)
	{
		// A dictionary does not promise enumeration order, so first-seen order is kept separately;
		// for example, runs a, b, a give rows a, b.
		var order = new List<string>();
		var merged = new Dictionary<string, ClaudeTelemetryRun>(StringComparer.Ordinal);

		foreach (var run in runs)
		{
			// Later duplicates fold into the first row; any field not named in the with expression
			// keeps the first row's value.
			if (merged.TryGetValue(run.RunId, out var existing))
			{
				merged[run.RunId] = existing with
				{
					Name = existing.Name ?? run.Name,
					Tokens = existing.Tokens + run.Tokens,
					CostUsd = existing.CostUsd + run.CostUsd,
					ApiCalls = existing.ApiCalls + run.ApiCalls,
				};
				// A repeated id must not be added to the order list again, or the same merged row
				// would be returned twice.
				continue;
			}
			order.Add(run.RunId);
			merged[run.RunId] = run;
		}

		// Every id in the order list was added to the dictionary at the same moment, so this
		// lookup cannot miss.
		return order.Select(id => merged[id]).ToList();
	}
}
