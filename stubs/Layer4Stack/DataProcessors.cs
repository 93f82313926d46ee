// Stand-in for the Layer4Stack TCP library, which no package registry here serves: the data
// processors that split a byte stream into messages, as TuyaSmart's device link uses them.
using System;
using Layer4Stack.DataProcessors.Base;
using Layer4Stack.DataProcessors.Interfaces;

namespace Layer4Stack.DataProcessors.Base
{
    public abstract class DataProcessorConfigBase
    {
    }
}

namespace Layer4Stack.DataProcessors.Interfaces
{
    public interface IDataProcessor
    {
        /// <summary>
        /// The bytes that are written for a message that is sent.
        /// </summary>
        byte[] FilterSendData(byte[] msg);

        void ProcessReceivedRawData(byte[] buffer, int length);

        /// <summary>
        /// The next whole message received, or null when there is none yet.
        /// </summary>
        byte[] GetNewData();
    }

    public interface IDataProcessorProvider
    {
        /// <summary>
        /// A new processor, one for each connection.
        /// </summary>
        IDataProcessor GetProcessor();
    }
}

namespace Layer4Stack.DataProcessors
{
    /// <summary>
    /// Makes processors of type TProcessor through its constructor that takes the config.
    /// </summary>
    public class DataProcessorProvider<TProcessor, TConfig> : IDataProcessorProvider
        where TProcessor : IDataProcessor
        where TConfig : DataProcessorConfigBase
    {
        private readonly TConfig config;

        public DataProcessorProvider(TConfig config)
        {
            this.config = config;
        }

        public IDataProcessor GetProcessor()
        {
            return (TProcessor)Activator.CreateInstance(typeof(TProcessor), config);
        }
    }
}
