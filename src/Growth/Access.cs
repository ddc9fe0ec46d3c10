/*
 * Enums for the account access state and the protect switch's display.
 */
namespace RalveMex.Growth;

public enum Access { None, Plan, QuotaOut, TrialArmed, TrialActive, TrialEnded }

/// 保护开关的三态。
public enum ProtectTone { Off, Wait, On }
