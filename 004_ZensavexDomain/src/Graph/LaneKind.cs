namespace Zensavex.Domain.Graph;

public enum LaneKind
{
    Through = 0,
    Branch = 1, // a different lane's branch point
    Merge = 2,  // fixed lane's merge point
    Start = 3,
    End = 4
}
