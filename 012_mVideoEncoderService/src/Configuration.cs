using System;
using System.Linq;
using System.Configuration;


namespace mVideoEncoderService
{
    //Primary Collection

    //each stream gets its own stream setting element
    public class StreamConfigElement : ConfigurationElement{

        //name and file extension that will be saved. example: Lecture.wmv
        [ConfigurationProperty("fileName", IsRequired = true, IsKey = true)]
        public string fileName
        {
            get
            {
                return (string)this["fileName"];
            }
            set
            {
                this["fileName"] = value;
            }
        }

        //full output diretory. example: \\203.0.113.1\Lectures\ or D:\Lectures\
        [ConfigurationProperty("outputDir", IsRequired = true)]
        public string outputDir
        {
            get
            {
                return (string)this["outputDir"];
            }
            set
            {
                // Only values assigned through this setter get a trailing backslash, so outputDir
                // followed by fileName forms a full path. Example: "D:\Lectures" becomes
                // "D:\Lectures\", and then "D:\Lectures\Lecture.wmv". A null value throws here.
                if (value.EndsWith(@"\"))
                {
                    this["outputDir"] = value;
                }
                else
                {
                    this["outputDir"] = value + @"\";
                }
            }
        }

        //source of the input stream url: http://IpOrDomain:PortOfTheEncoder
        [ConfigurationProperty("streamUrl", IsRequired = true, IsKey = false)]
        public string streamUrl
        {
            get
            {
                return (string)this["streamUrl"];
            }
            set
            {
                this["streamUrl"] = value;
            }
        }

        //hours : minutes : seconds of stream length
        [ConfigurationProperty("length", DefaultValue = "1:30:00", IsKey = false, IsRequired = false)]
        public string length
        {
            get
            {
                // Kept as a string in hours:minutes:seconds form. When omitted it is one and a
                // half hours.
                return (string)this["length"];
            }
            set
            {
                this["length"] = value;
            }
        }

        //SQL row id of stream. -1 if ommited
        [ConfigurationProperty("id", DefaultValue = "-1", IsKey = false, IsRequired = false)]
        public string id
        {
            get
            {
                // Kept as a string. "-1" marks a stream with no database row.
                return (string)this["id"];
            }
            set
            {
                this["id"] = value;
            }
        }

    }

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


    //each address gets its own element
    public class AddressConfigElement : ConfigurationElement
    {


        //email address to send mail to.
        [ConfigurationProperty("mail", IsRequired = true, IsKey = true)]
        public string mail
        {
            get
            {
                return (string)this["mail"];
            }
            set
            {
                this["mail"] = value;
            }
        }
    }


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
