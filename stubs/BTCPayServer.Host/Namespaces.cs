// Stand-in for host namespaces that the plug-in's view imports name but whose types it does not
// use: one empty marker type each, so the names exist. Not the real host.
namespace BTCPayServer.Models { public static class Marker; }
namespace BTCPayServer.Models.AccountViewModels { public static class Marker; }
namespace BTCPayServer.Models.ManageViewModels { public static class Marker; }
namespace BTCPayServer.Models.StoreViewModels { public static class Marker; }
namespace BTCPayServer.Views { public static class Marker; }
namespace BTCPayServer.Views.Account { public static class Marker; }
namespace BTCPayServer.Views.Manage { public static class Marker; }
namespace BTCPayServer.Views.Server { public static class Marker; }
namespace BTCPayServer.Views.Stores { public static class Marker; }
namespace BTCPayServer.Views.Wallets { public static class Marker; }
namespace BTCPayServer.Services.Wallets { public static class Marker; }
namespace BTCPayServer.Logging { public static class Marker; }
namespace BTCPayServer.Abstractions.TagHelpers { public static class Marker; }
