/*
 * Holds a reviewer name and notes as an immutable record with value equality.
 */
namespace WelsaTo.Cli.Services;

public sealed record TemplateLifecyclePromotionDecision(string Reviewer, string Notes);
