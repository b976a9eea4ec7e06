using System;
using Microsoft.Extensions.DependencyInjection;

namespace CampaignEditor.StartupHelpers
{
    public static class ServiceExtensions
    {
        //register the abstract factory for a form type to create instances on demand
        public static void AddFormFactory<TForm>(this IServiceCollection services) where TForm : class
        {
            services.AddTransient<TForm>();
            // The delegate resolves TForm at call time. Because TForm is transient, each call
            // returns a new form.
            services.AddSingleton<Func<TForm>>(x => () => x.GetService<TForm>()!);
            services.AddSingleton<IAbstractFactory<TForm>, AbstractFactory<TForm>>();
        }
    }
}
