/*
 * Shared MVC output formatter that writes responses with the UI request JSON serializer options.
 */
using Oblatix.ManicTime.Shared.Ui;
using Microsoft.AspNetCore.Mvc.Formatters;

namespace Oblatix.ManicTime.Server.Ui
{
    public static class UiRequestJsonOutputFormatter
    {
        public static readonly SystemTextJsonOutputFormatter Default = new(UiRequestJsonOptions.Default);
    }
}
