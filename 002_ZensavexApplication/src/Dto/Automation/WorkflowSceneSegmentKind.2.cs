/*
 * Path segment kinds: straight line, quadratic or cubic curve.
 */
namespace Zensavex.Application.Dto.Automation;

public enum WorkflowSceneSegmentKind { Line, Quadratic, Cubic }
