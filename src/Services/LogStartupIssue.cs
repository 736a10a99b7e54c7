/*
 * Severity of a logging problem at startup, from none to unavailable.
 */
namespace DXApplication1.Services;

public enum LogStartupIssue { None, Degraded, Unavailable }
