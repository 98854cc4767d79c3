namespace System.IO.Pipes;

public static class PipeOptionsCompat
{
    extension(PipeOptions)
    {
        /// <summary>.NET Framework has no such option and refuses unknown flags, so here it adds
        /// nothing: the pipe keeps Windows' default access for its owner.</summary>
        public static PipeOptions CurrentUserOnly => PipeOptions.None;
    }
}
