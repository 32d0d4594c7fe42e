/*
 * Three values for firewall access: no rule, allowed, or blocked.
 */
namespace Drametia.Services.Implementation;

public enum FirewallAccessState { NoRule, Allowed, Blocked }
