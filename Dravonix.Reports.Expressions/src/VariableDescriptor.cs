/*
 * Declares two enums: a variable's scope and its value type.
 */
namespace Dravonix.Reports.Expressions;

public enum VariableScope { Local, Global, Shared }

public enum VariableType { Number, String, Boolean, Date, Any }
