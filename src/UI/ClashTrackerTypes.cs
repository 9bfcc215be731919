/*
 * Option sets for clash tracking: value comparison, filtering by category or parameter, parameter
 * matching, which clash side to select, clash status and revision visibility.
 */
namespace TorsaNix.UI
{
    public enum CompareRule
    {
        Less,
        Greater,
        Equal
    }

    public enum FilterMode
    {
        ByCategory,
        ByParameter
    }

    public enum ParamOp
    {
        Equals,
        Contains
    }

    public enum SelectSide
    {
        Both,
        A,
        B
    }

    public enum ClashStatus
    {
        Clash,
        InProgress,
        Acceptable,
        Solved
    }

    public enum RevisionAction
    {
        None,
        Show,
        Hide
    }
}
