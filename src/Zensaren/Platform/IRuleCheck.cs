namespace Zensaren.Platform;

/// <summary>What a module finds wrong in the model by its rules; <c>rules.check</c> runs every one.</summary>
public interface IRuleCheck
{
    IEnumerable<RuleFinding> Check(IQueryContext q);
}
