/*
 * Defines a mod whose four lifecycle hooks are empty, so it contributes only the attribute
 * metadata: its identity and a dependency on external.provider.
 */
using ShrinkModFramework;

namespace ExternalFixture
{
    [ShrinkMod("external.consumer", "External Consumer", "1.0.0")]
    [ShrinkModDependency("external.provider", minVersion: "1.0.0")]
    public sealed class ExternalConsumerMod : IShrinkMod
    {
        public void OnConstruct(ShrinkModContext context)
        {
        }

        public void OnRegisterContent(ShrinkModContext context)
        {
        }

        public void OnInitialize(ShrinkModContext context)
        {
        }

        public void OnReady(ShrinkModContext context)
        {
        }
    }
}
