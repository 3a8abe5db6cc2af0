using System;
using System.Linq;
using System.Configuration;


namespace mVideoEncoderService
{
    //Primary Collection

    //our collection of streams

    //full collection groups streams into one element
    public class StreamsCollection : ConfigurationElementCollection
    {
        //count of streams: required
        [ConfigurationProperty("count", IsRequired = true)]
        public int count
        {
            get
            {
                // This is the configured attribute, not the number of stream elements, so the two
                // values can differ.
                return (int)this["count"];
            }
            set
            {
                this["count"] = value;
            }
        }

        //create a new collection element
        protected override ConfigurationElement CreateNewElement()
        {
            return new StreamConfigElement();
        }

        //derive the key value from the underlying element
        protected override object GetElementKey(ConfigurationElement element)
        {
            // The file name is the key, so each stream needs a distinct file name. Two entries
            // with the same name identify the same element.
            return ((StreamConfigElement)element).fileName;
        }

        //make 'get' an index operator
        public StreamConfigElement this[int index]
        {
            get
            {
                return (StreamConfigElement)BaseGet(index);
            }

            set
            {
                // The old element is removed first so that the new one takes the same position
                // instead of pushing the existing entry along.
                if (BaseGet(index) != null)
                {
                    BaseRemoveAt(index);
                }

                BaseAdd(index, value);
            }
        }

    }
    //Secondary Collection


    //our collection of addresses

    //full collection groups addresses into one element
    public class AddressesCollection : ConfigurationElementCollection
    {

        //create a new collection element
        protected override ConfigurationElement CreateNewElement()
        {
            return new AddressConfigElement();
        }

        //derive the key value from the underlying element
        protected override object GetElementKey(ConfigurationElement element)
        {
            // The address is the key, so each address is meant to appear once.
            return ((AddressConfigElement)element).mail;
        }

        //make 'get' an index operator
        public AddressConfigElement this[int index]
        {
            get
            {
                return (AddressConfigElement)BaseGet(index);
            }

            set
            {
                // Same replace-in-place order as the streams collection.
                if (BaseGet(index) != null)
                {
                    BaseRemoveAt(index);
                }

                BaseAdd(index, value);
            }
        }

    }
}
