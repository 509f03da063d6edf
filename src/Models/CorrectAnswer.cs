/*
 * Names the five answer choices, A through E, as enum values.
 */
namespace AFOQTTBASPrep.Models;

public enum CorrectAnswer { AnswerA, AnswerB, AnswerC, AnswerD, AnswerE }
