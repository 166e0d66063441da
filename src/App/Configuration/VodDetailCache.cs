/*
 * Holds the display details of one video entry (text fields, image links, episodes, cast and
 * similar items) along with the time it was cached, storing values without any logic of its own.
 */
using System;
using System.Collections.Generic;
using CatPawPlayer.WinUI.Models;
using Newtonsoft.Json.Linq;
using Windows.Storage;

namespace App.Configuration
{
	public class VodDetailCache
	{
		/// <summary>
		/// Title and Provider both start from the same localized string call instead of null.
		/// </summary>
		public string Title { get; set; } = Resources2.LocalizedStrings.av();
		public string PosterUrl { get; set; }
		public string BackdropUrl { get; set; }
		public string Rating { get; set; }
		public string Year { get; set; }
		public string Area { get; set; }
		public string Director { get; set; }
		public string Actor { get; set; }
		public string Overview { get; set; }
		public string TypeName { get; set; }
		public string LogoUrl { get; set; }
		public string Provider { get; set; } = Resources2.LocalizedStrings.av();
		/// <summary>
		/// Lists start empty, but each setter stores whatever it is given unchanged, null included.
		/// </summary>
		private List<TmdbEpisodeInfo> _episodes = new List<TmdbEpisodeInfo>();
		public List<TmdbEpisodeInfo> Episodes
		{
			get
			{
				return _episodes;
			}
			set
			{
				_episodes = value;
			}
		}
		private List<ActorItem> _cast = new List<ActorItem>();
		public List<ActorItem> Cast
		{
			get
			{
				return _cast;
			}
			set
			{
				_cast = value;
			}
		}
		private List<VodItem> _similar = new List<VodItem>();
		public List<VodItem> Similar
		{
			get
			{
				return _similar;
			}
			set
			{
				_similar = value;
			}
		}
		/// <summary>
		/// Set to the current UTC time when the instance is built; assigning CachedAt replaces that
		/// time.
		/// </summary>
		private DateTime _cachedAt = DateTime.UtcNow;
		public DateTime CachedAt
		{
			get
			{
				return _cachedAt;
			}
			set
			{
				_cachedAt = value;
			}
		}
	}
}
