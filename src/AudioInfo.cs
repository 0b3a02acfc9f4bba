/*
 * Holds one track's metadata as read from the site's per-track JSON by GetAudioInfo, which
 * deserializes it with DataContractJsonSerializer. Every property is a string marked [DataMember],
 * so each JSON key maps to the property with the same name, including counts, prices and flags.
 * The constructor fills every property with the text "null", giving GetAudioInfo a placeholder
 * object to return when the download or parse fails.
 */
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Windows.Forms;

namespace XimalayaAudioDownloader
{
    [DataContract]
    class AudioInfo
    {
        /// <summary>
        /// The JSON deserializer builds objects without running this constructor. These "null"
        /// texts therefore reach callers only through the instance GetAudioInfo creates up front
        /// and returns from its catch. After a successful parse, a key missing from the JSON leaves
        /// its property as a real null reference.
        /// </summary>
        public AudioInfo()
        {
            this.album_id = "null";
            this.album_title = "null";
            this.category_name = "null";
            this.category_title = "null";
            this.comments_count = "null";
            this.cover_url = "null";
            this.cover_url_142 = "null";
            this.discounted_price = "null";
            this.duration = "null";
            this.favorites_count = "null";
            this.formatted_created_at = "null";
            this.have_more_intro = "null";
            this.id = "null";
            this.intro = "null";
            this.is_favorited = "null";
            this.is_free = "null";
            this.is_paid = "null";
            this.nickname = "null";
            this.play_count = "null";
            this.play_path = "null";
            this.play_path_32 = "null";
            this.play_path_64 = "null";
            this.played_secs = "null";
            this.price = "null";
            this.shares_count = "null";
            this.time_until_now = "null";
            this.title = "null";
            this.uid = "null";
            this.upload_id = "null";
            this.waveform = "null";
        }
        /// <summary>
        /// No Name is set on the attribute, so the JSON key must match the property name exactly,
        /// underscores included.
        /// </summary>
        [DataMember]
        public string album_id { get; set; }
        [DataMember]
        public string album_title { get; set; }
        [DataMember]
        public string category_name { get; set; }
        [DataMember]
        public string category_title { get; set; }
        [DataMember]
        public string comments_count { get; set; }
        [DataMember]
        public string cover_url { get; set; }
        [DataMember]
        public string cover_url_142 { get; set; }
        [DataMember]
        public string discounted_price { get; set; }
        [DataMember]
        public string duration { get; set; }
        [DataMember]
        public string favorites_count { get; set; }
        [DataMember]
        public string formatted_created_at { get; set; }
        [DataMember]
        public string have_more_intro { get; set; }
        [DataMember]
        public string id { get; set; }
        [DataMember]
        public string intro { get; set; }
        [DataMember]
        public string is_favorited { get; set; }
        [DataMember]
        public string is_free { get; set; }
        [DataMember]
        public string is_paid { get; set; }
        [DataMember]
        public string nickname { get; set; }
        [DataMember]
        public string play_count { get; set; }
        /// <summary>
        /// play_path, play_path_32 and play_path_64 are each filled only from their own key, so one
        /// being present says nothing about the others.
        /// </summary>
        [DataMember]
        public string play_path { get; set; }
        [DataMember]
        public string play_path_32 { get; set; }
        [DataMember]
        public string play_path_64 { get; set; }
        [DataMember]
        public string played_secs { get; set; }
        [DataMember]
        public string price { get; set; }
        [DataMember]
        public string shares_count { get; set; }
        [DataMember]
        public string time_until_now { get; set; }
        [DataMember]
        public string title { get; set; }
        [DataMember]
        public string uid { get; set; }
        [DataMember]
        public string upload_id { get; set; }
        [DataMember]
        public string waveform { get; set; }
    }
}
