/*
 * The states BreakScheduler moves through, and the reasons InterruptionDetector gives for holding
 * a due break back.
 */
namespace EyeRest.Core;

public enum SchedulerState { Active, Due, OnBreak, Paused }

public enum DeferReason { None, Fullscreen, Presentation, FocusAssist, Call }
