/*
 * Describes one episode by id, series title and episode title, and derives display strings for a
 * XAML view. DisplayText joins both titles with a separator from Resources2. DisplayMainTitle
 * prefers the episode title. DisplaySubTitle returns the series title only when it adds something,
 * and SubTitleVisibility hides that line when it is blank. Every derived value is computed on each
 * read.
 */
using Microsoft.UI.Xaml;
namespace App.Configuration
{
    public class EpisodeInfo
    {
        public long EpisodeId { get => episodeId; set => episodeId = value; }
        private long episodeId;
        public string AnimeTitle { get => animeTitle; set => animeTitle = value; }
        private string animeTitle = string.Empty;
        public string EpisodeTitle { get => episodeTitle; set => episodeTitle = value; }
        private string episodeTitle = string.Empty;
        public string DisplayText
        {
            get
            {
                // A whitespace-only episode title counts as absent, so "  " yields just AnimeTitle
                // with no separator.
                if (!string.IsNullOrWhiteSpace(EpisodeTitle))
                {
                    return AnimeTitle + Resources2.LocalizedStrings.hA() + EpisodeTitle;
                }
                return AnimeTitle;
            }
        }
        public string DisplayMainTitle
        {
            get
            {
                if (string.IsNullOrWhiteSpace(EpisodeTitle))
                    return AnimeTitle;

                return EpisodeTitle;
            }
        }
        public string DisplaySubTitle
        {
            get
            {
                // Example: AnimeTitle "Foo" and EpisodeTitle "foo" match ignoring case, so the
                // subtitle is empty rather than repeating the main title.
                if (string.IsNullOrWhiteSpace(EpisodeTitle) ||
                    EpisodeTitle.Equals(AnimeTitle, System.StringComparison.OrdinalIgnoreCase))
                {
                    return string.Empty;
                }

                return AnimeTitle;
            }
        }

        public Visibility SubTitleVisibility
        {
            get
            {
                // Built on DisplaySubTitle, so the subtitle collapses when the episode title is
                // blank, when it matches the series title, or when AnimeTitle itself is blank.
                return string.IsNullOrWhiteSpace(DisplaySubTitle)
                    ? Visibility.Collapsed
                    : Visibility.Visible;
            }
        }
    }
}
