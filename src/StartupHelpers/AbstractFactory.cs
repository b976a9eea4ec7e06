/*
 * Creates instances on demand by calling the delegate given at construction, so each Create
 * returns whatever that delegate yields.
 */
using System;
using Microsoft.Extensions.DependencyInjection;

namespace CampaignEditor.StartupHelpers
{
    public class AbstractFactory<T> : IAbstractFactory<T>
    {
        private readonly Func<T> _factory;

        public AbstractFactory(Func<T> factory)
        {
            _factory = factory;
        }

        public T Create()
        {
            return _factory();
        }
    }
}
