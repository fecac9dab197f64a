/*
 * Defines the four states an AI job can be in.
 */
namespace RaltaFen.Ai;

public enum AiJobState { Running, Done, Failed, Skipped }
