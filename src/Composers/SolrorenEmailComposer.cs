namespace Solroren.Email.Composers
{
    using Configuration;
    using Microsoft.Extensions.Configuration;
    using Microsoft.Extensions.DependencyInjection;
    using Services;
    using Umbraco.Cms.Core.Composing;
    using Umbraco.Cms.Core.DependencyInjection;

    public class SolrorenEmailComposer : IComposer
    {
        public void Compose(IUmbracoBuilder builder)
        {
            // Options are read once at startup and shared; changes to configuration need a
            // restart. If the section is absent, Get returns null and the defaults are used.
            builder.Services.AddSingleton<IMailOptions>(builder.Config.GetSection(MailOptions.MailSettings).Get<MailOptions>() ?? new MailOptions());

            // Transient, so each consumer gets its own service instance.
            builder.Services.AddTransient<ISolrorenEmailService, SolrorenEmailService>();
        }
    }
}
