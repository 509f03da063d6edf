/*
 * Tags a question as Standard (zero, the default) or Custom.
 */
namespace AFOQTTBASPrep.Models;

public enum QuestionSource { Standard, Custom }
