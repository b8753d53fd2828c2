namespace talraRel {
    /// <summary>
    /// Runs from nothing saved to queued for upload, with implicit values 0 to 2.
    /// </summary>
    public enum ResponseProgress {
        /// <summary>
        /// There's no copy of the response on storage, and has never been saved
        /// </summary>
        not_started,
        /// <summary>
        /// There's a copy of the response on storage, and the user has edited it
        /// </summary>
        started,
        /// <summary>
        /// There's anticipation of an upload which is why this response can be found in /submit
        /// </summary>
        ready_for_upload
    }

    public interface IResponseInterface {
        /// <summary>
        /// Both calls take the section being left.
        /// </summary>
        void SetAutoOpenSection (SectionModel fromSection);
        void RequestNextSection (SectionModel fromSection);
    }
}
