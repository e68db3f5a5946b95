using System.Collections.Immutable;
using System.Runtime.InteropServices;
using Zensavex.Application.Dto.Automation;

namespace Zensavex.Application.Services.Automation.Format;

/// <summary>
/// The workflow printing rules: the printed shape of a workflow file, read off
/// <see cref="WorkflowNodeCatalog"/> rather than restated.
/// </summary>
/// <remarks>
/// <para>
/// The printer asks its rules three questions (<see cref="OrderEntries"/>, <see cref="KindOf"/>,
/// <see cref="WantsFlow"/>), each about a path whose <em>value</em> it is about to print. Each answer
/// comes from resolving that path against the catalog and reading it off the field that defines it,
/// so the rules cannot disagree with the schema.
/// </para>
/// <para>
/// <b>The tree is the catalog's, spelled out.</b> The slot built from a
/// <see cref="WorkflowFieldSpec"/> carries the <em>kind</em> the reader accepts there; the slot built
/// from a <see cref="WorkflowNodeTypeSpec"/> classifies each key of a node through
/// <see cref="WorkflowNodeCatalog.Classify"/>. The document is the schema's own record
/// (<see cref="WorkflowNodeCatalog.Document"/>).
/// </para>
/// <para>
/// Keys a level does not declare keep the order the parser read them in.
/// </para>
/// </remarks>
public sealed class WorkflowCatalogRules : WorkflowYamlRules
{
	private readonly ImmutableDictionary<string, WorkflowNodeTypeSpec> _nodeTypes;

	private WorkflowCatalogRules(ImmutableDictionary<string, WorkflowNodeTypeSpec> nodeTypes)
	{
		_nodeTypes = nodeTypes;
	}

	/// <summary>
	/// Builds the rules for printing <paramref name="document"/>: one spec per node the document
	/// names, looked up by its <c>type</c> in <see cref="WorkflowNodeCatalog"/>. A node with no
	/// <c>type</c>, or one the catalog does not know, has no spec here.
	/// </summary>
	public static WorkflowCatalogRules For(YamlDocument document)
	{
		ArgumentNullException.ThrowIfNull(document);

		// Node ids are compared ordinally, matching how the path keys are looked up later.
		var nodeTypes = ImmutableDictionary.CreateBuilder<string, WorkflowNodeTypeSpec>(StringComparer.Ordinal);
		// With no nodes mapping at the root the table stays empty and every node key resolves to
		// UnknownSlot.
		if (document.Root.Get("nodes") is YamlMapping nodes)
		{
			foreach (var entry in nodes.Entries)
			{
				// A node whose value is not a mapping, or whose type is missing or absent, still
				// gets an entry with a null spec, so NodeMap resolves it to UnknownSlot rather
				// than a spec it does not have. Duplicate node ids overwrite, and the last one
				// read wins.
				nodeTypes[entry.Key.Value] = entry.Value is YamlMapping node
					&& node.Get("type") is YamlScalar { IsAbsent: false } type
						? WorkflowNodeCatalog.Find(type.Value)
						: null;
			}
		}

		return new WorkflowCatalogRules(nodeTypes.ToImmutable());
	}

	public override ImmutableArray<YamlEntry> OrderEntries(YamlPath path, YamlMapping mapping)
	{
		ArgumentNullException.ThrowIfNull(mapping);
		return Resolve(path).Order(mapping);
	}

	public override YamlFieldKind KindOf(YamlPath path, YamlScalar scalar)
	{
		ArgumentNullException.ThrowIfNull(scalar);
		return Resolve(path).KindFor(scalar);
	}

	public override bool WantsFlow(YamlPath path, YamlNode node) =>
		Resolve(path).Flow(node) ?? base.WantsFlow(path, node);

	private Slot Resolve(YamlPath path)
	{
		ArgumentNullException.ThrowIfNull(path);
		// The document root is the record itself.
		Slot current = new RecordSlot(this, WorkflowNodeCatalog.Document);
		foreach (var segment in path.Segments)
		{
			current = current.Child(segment);
		}

		return current;
	}

	private Slot ForField(WorkflowFieldSpec field)
	{
		// A literal (preset) field accepts anything the grammar does not reserve; how the value was
		// spelled is not a fact the language records, and what is recorded is the value.
		if (field.Kind == WorkflowFieldKind.Literal)
		{
			return LiteralSlot.Instance;
		}

		// A scalar field that also has a list form resolves its children through the list-form
		// record, while the field's own scalar value prints as a string.
		if (field.IsScalar && field.ListForm is { } listForm)
		{
			return new ListSlot(new RecordSlot(this, listForm), YamlFieldKind.String);
		}

		// The text check comes before the plain scalar check, so a text field prints as a string
		// and never as a bare token.
		if (field.IsText)
		{
			return ValueSlot.Text;
		}

		if (field.IsScalar)
		{
			return ValueSlot.Token;
		}

		return field.Kind switch
		{
			WorkflowFieldKind.StringList or WorkflowFieldKind.EnumList or WorkflowFieldKind.NodeReferenceList
				=> new ListSlot(ValueSlot.Text),
			WorkflowFieldKind.TemplateMap => TemplateMapSlot.Instance,
			WorkflowFieldKind.TypeMap => new MapSlot(_ => ValueSlot.Text),
			WorkflowFieldKind.OptionsMap => new MapSlot(_ => new ListSlot(ValueSlot.Text)),
			WorkflowFieldKind.Record => new RecordSlot(this, field.Record!),
			WorkflowFieldKind.RecordList => new ListSlot(new RecordSlot(this, field.Record!)),
			WorkflowFieldKind.NodeMap => new MapSlot(id => _nodeTypes.GetValueOrDefault(id) is { } spec
				? new NodeSlot(this, spec)
				// An unknown type has no key set to hand over.
				: UnknownSlot.Instance),
			WorkflowFieldKind.LoopMap => new MapSlot(_ => new RecordSlot(this, WorkflowNodeCatalog.Loop)),
			WorkflowFieldKind.PointMap => new MapSlot(_ => new ListSlot(ValueSlot.Token)),
			_ => throw new InvalidOperationException($"No write rule for field kind {field.Kind}."),
		};
	}

	/// <summary>
	/// Single and list exits print a bare target as a quoted string; any other shape uses the
	/// exit's own item record.
	/// </summary>
	private Slot ForExit(WorkflowExitSpec exit) => exit.Shape switch
	{
		WorkflowExitShape.Single => new RecordSlot(this, WorkflowNodeCatalog.Target, YamlFieldKind.String),
		WorkflowExitShape.List => new ListSlot(new RecordSlot(this, WorkflowNodeCatalog.Target, YamlFieldKind.String)),
		_ => new ListSlot(new RecordSlot(this, exit.Item)),
	};

	/// <summary>
	/// One level of the catalog, as the printer holds it: what a scalar there prints as, the order of
	/// a mapping's keys there, and whether a mapping there prints inline.
	/// <para>
	/// <see cref="Child"/> descends one step per path segment. An unknown child yields
	/// <see cref="UnknownSlot"/> (nothing is known about a key the spec does not name), so the default
	/// answers stay fully general.
	/// </para>
	/// </summary>
	private abstract class Slot
	{
		/// <summary>The kind a scalar at this level prints as.</summary>
		public virtual YamlFieldKind ScalarKind => YamlFieldKind.Verbatim;

		/// <summary>
		/// LiteralSlot overrides this to decide from the scalar itself; every other slot answers
		/// with its fixed kind.
		/// </summary>
		public virtual YamlFieldKind KindFor(YamlScalar scalar) => ScalarKind;

		/// <summary>The level's <paramref name="segment"/>ed child, or <see cref="UnknownSlot"/> when the catalog names none.</summary>
		public virtual Slot Child(YamlPathSegment segment) => UnknownSlot.Instance;

		public virtual ImmutableArray<YamlEntry> Order(YamlMapping mapping) => mapping.Entries;

		/// <summary>
		/// An explicit answer for <paramref name="node"/>, or <see langword="null"/> to defer to the
		/// default.
		/// </summary>
		public virtual bool? Flow(YamlNode node) => null;
	}

	private sealed class UnknownSlot : Slot
	{
		public static UnknownSlot Instance { get; } = new();
	}

	private sealed class ValueSlot : Slot
	{
		/// <summary>Free text.</summary>
		public static ValueSlot Text { get; } = new(YamlFieldKind.String);

		/// <summary>A bare token.</summary>
		public static ValueSlot Token { get; } = new(YamlFieldKind.Verbatim);

		public ValueSlot(YamlFieldKind kind) => ScalarKind = kind;

		public override YamlFieldKind ScalarKind { get; }
	}

	private sealed class ListSlot : Slot
	{
		private readonly Slot _item;

		public ListSlot(Slot item, YamlFieldKind scalarKind = YamlFieldKind.Verbatim)
		{
			_item = item;
			ScalarKind = scalarKind;
		}

		public override YamlFieldKind ScalarKind { get; }

		/// <summary>
		/// A key segment under a list names nothing, so only index segments reach the item slot.
		/// </summary>
		public override Slot Child(YamlPathSegment segment) => segment.IsKey ? UnknownSlot.Instance : _item;
	}

	private sealed class MapSlot : Slot
	{
		private readonly Func<string, Slot> _value;

		public MapSlot(Func<string, Slot> value) => _value = value;

		/// <summary>
		/// Only key segments name a map entry; an index under a map has nothing known about it.
		/// </summary>
		public override Slot Child(YamlPathSegment segment) => segment.IsKey ? _value(segment.Key) : UnknownSlot.Instance;

		/// <summary>
		/// A mapping directly under a map entry is always printed in block; any other node falls
		/// back to the default.
		/// </summary>
		public override bool? Flow(YamlNode node) => node is YamlMapping ? false : null;
	}

	private sealed class LiteralSlot : Slot
	{
		public static LiteralSlot Instance { get; } = new();

		// No fixed kind of its own: the kind follows how the grammar classifies the literal.
		public override YamlFieldKind KindFor(YamlScalar scalar) => WorkflowValueGrammar.ClassifyLiteral(scalar) switch
		{
			not WorkflowLiteralKind.String => YamlFieldKind.Verbatim,
			_ => YamlFieldKind.String,
		};
	}

	private sealed class TemplateMapSlot : Slot
	{
		public static TemplateMapSlot Instance { get; } = new();

		public override Slot Child(YamlPathSegment segment) => segment.IsKey ? TemplateSlot.Instance : UnknownSlot.Instance;

		public override bool? Flow(YamlNode node) => node is YamlMapping ? false : null;
	}

	private sealed class TemplateSlot : Slot
	{
		public static TemplateSlot Instance { get; } = new();

		public override YamlFieldKind ScalarKind => YamlFieldKind.String;

		/// <summary>
		/// Every level under a template stays a template, at any depth, so its scalars print as
		/// strings all the way down.
		/// </summary>
		public override Slot Child(YamlPathSegment segment) => this;

		/// <summary>A mapping inside a template prints in block.</summary>
		public override bool? Flow(YamlNode node) => node is YamlMapping ? false : null;
	}

	private sealed class RecordSlot : Slot
	{
		private readonly WorkflowCatalogRules _rules;
		private readonly WorkflowRecordSpec _spec;

		public RecordSlot(WorkflowCatalogRules rules, WorkflowRecordSpec spec, YamlFieldKind scalarKind = YamlFieldKind.Verbatim)
		{
			_rules = rules;
			_spec = spec;
			ScalarKind = scalarKind;
		}

		public override YamlFieldKind ScalarKind { get; }

		public override Slot Child(YamlPathSegment segment)
		{
			if (!segment.IsKey || _spec.Find(segment.Key) is not { } field)
			{
				return UnknownSlot.Instance;
			}

			return _rules.ForField(field);
		}

		/// <summary>The record's declared fields up front in their declared order, its trailing fields
		/// behind, and any other key in between in file order.</summary>
		public override ImmutableArray<YamlEntry> Order(YamlMapping mapping) =>
			WorkflowCatalogRules.Arrange(mapping, [.. _spec.Fields.Select(f => f.Key)], [.. _spec.Trailing.Select(f => f.Key)]);

		/// <summary>
		/// Only a mapping takes the record's own inline choice; a scalar or list defers to the
		/// default.
		/// </summary>
		public override bool? Flow(YamlNode node) => node is YamlMapping ? _spec.Flow : null;
	}

	private sealed class NodeSlot : Slot
	{
		private readonly WorkflowCatalogRules _rules;
		private readonly WorkflowNodeTypeSpec _spec;

		public NodeSlot(WorkflowCatalogRules rules, WorkflowNodeTypeSpec spec)
		{
			_rules = rules;
			_spec = spec;
		}

		public override Slot Child(YamlPathSegment segment)
		{
			if (!segment.IsKey)
			{
				return UnknownSlot.Instance;
			}

			// Classify decides the role from this node's spec, so the same key can mean a field in
			// one node type and an exit in another.
			var key = WorkflowNodeCatalog.Classify(_spec, segment.Key);
			return key.Role switch
			{
				WorkflowNodeKeyRole.Header or WorkflowNodeKeyRole.Field or WorkflowNodeKeyRole.Policy or WorkflowNodeKeyRole.Selector
					=> _rules.ForField(key.Field!),
				WorkflowNodeKeyRole.Exit or WorkflowNodeKeyRole.ForeignExit => _rules.ForExit(key.Exit!),
				// A key the node does not spell.
				_ => UnknownSlot.Instance,
			};
		}

		/// <summary>The node's leading and policy keys first, any other key next in file order, then
		/// its exit keys, and last any key classified as a foreign exit.</summary>
		public override ImmutableArray<YamlEntry> Order(YamlMapping mapping)
		{
			// The ForeignExit predicate sends those keys to band 3, after the exit keys, instead
			// of leaving them among the unnamed keys in band 1.
			return WorkflowCatalogRules.Arrange(
				mapping,
				[.. _spec.LeadingKeys, .. _spec.PolicyKeys],
				_spec.ExitKeys,
				key => WorkflowNodeCatalog.Classify(_spec, key).Role == WorkflowNodeKeyRole.ForeignExit);
		}

		/// <summary>
		/// A node body always prints in block, whatever the default would choose.
		/// </summary>
		public override bool? Flow(YamlNode node) => node is YamlMapping ? false : null;
	}

	/// <summary>
	/// The at-each-level move-to-end: <paramref name="leading"/> keys in their own order first,
	/// everything else next in file order, <paramref name="trailing"/> keys in their own order -- and
	/// with a predicate, a key it accepts rides at the very end too rather than in the middle slot,
	/// which is how a node's stray keys land after its exits.
	/// </summary>
	private static ImmutableArray<YamlEntry> Arrange(
		YamlMapping mapping,
		ImmutableArray<string> leading,
		ImmutableArray<string> trailing,
		Func<string, bool>? isLast = null)
	{
		// AsImmutableArray wraps the fresh array without copying; nothing else holds that array,
		// so it cannot change under the result.
		return ImmutableCollectionsMarshal.AsImmutableArray(
			mapping.Entries.Select((entry, index) => (entry, slot: Rank(entry.Key.Value, index)))
				.OrderBy(e => e.slot.Band).ThenBy(e => e.slot.Within)
				.Select(e => e.entry).ToArray());

		(int Band, int Within) Rank(string key, int fileIndex)
		{
			// Leading keys are checked before trailing keys, so a key named in both lists always
			// prints at the front.
			var index = leading.IndexOf(key, StringComparer.Ordinal);
			if (index >= 0)
			{
				return (0, index);
			}

			index = trailing.IndexOf(key, StringComparer.Ordinal);
			if (index >= 0)
			{
				return (2, index);
			}

			// Order within band 3 is file order, so foreign exits keep their relative order while
			// moving behind every declared exit key.
			return isLast?.Invoke(key) is true ? (3, fileIndex) : (1, fileIndex);
		}
	}
}
