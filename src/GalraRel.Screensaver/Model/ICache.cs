using System;
using System.Collections.Generic;

namespace GalraRel.Screensaver.Model
{
    /// <summary>
    /// Asks whether an article that has grown too old may be removed from a cache.
    /// </summary>
    public delegate bool CanDeleteArticleDelegate(object sender, article ar);

    /// <summary>
    /// The article store of one channel, keyed by article id.
    /// </summary>
    public interface ICache : IDisposable, IEnumerable<KeyValuePair<string, article>>
    {
        event CanDeleteArticleDelegate CanDeleteArticle;

        article this[string id] { get; set; }

        /// <summary>
        /// Number of articles held.
        /// </summary>
        int Size { get; }

        void Remove(string id);

        /// <summary>
        /// The article with this id, or null.
        /// </summary>
        article Find(string id);

        /// <summary>
        /// Writes the articles held to disk.
        /// </summary>
        void Save();

        /// <summary>
        /// Reads articles back from disk into the store and returns them.
        /// </summary>
        List<article> Load(string fileName);

        /// <summary>
        /// A copy of the articles held now.
        /// </summary>
        List<article> GetCurrentContent();
    }
}
