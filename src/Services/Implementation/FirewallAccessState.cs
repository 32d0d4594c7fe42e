using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Drametia.Services;

namespace Drametia.Services.Implementation;

public enum FirewallAccessState { NoRule, Allowed, Blocked }
