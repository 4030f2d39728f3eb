/*
 * Defines the base for writers of .notes files: one call creates a file from a pen request page,
 * another adds that page's strokes to an existing file.
 */
namespace NotesInkRetriever
{ 
    using System;

    using Anoto.Service;

    internal abstract class AbstractNotesWriter
    {
        protected AbstractNotesWriter()
        {
            // empty constructor
        }

        public abstract void createNewDocument(string file, RequestPage reqPage);

        public abstract void addStrokesToPage1(string file, RequestPage reqPage);

        public abstract string Version { get; }
    }
}
