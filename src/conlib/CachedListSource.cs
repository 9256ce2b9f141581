/*
 * Serves list items from an enumerator, pulling source elements into _Data only as far as a
 * requested index and keeping them for later calls. GetItem converts a cached element on every
 * call, and once the source runs out, requests past the cache return null.
 */
using System;
using System.Collections.Generic;

namespace conlib
{
	public abstract class CachedListSource<T> : IListSource
	{
		protected List<T> _Data = new List<T>();
		private Func<T, IListItem> _Convert;
		private IEnumerator<T> _Source;
		private bool _IsEnd;

		public CachedListSource(IEnumerator<T> source, Func<T, IListItem> convert)
		{
			_Source = source;
			_Convert = convert;
		}

		public IListItem GetItem(int idx)
		{
			if (idx < 0) { throw new ArgumentException(); }

			if (idx < _Data.Count) { return _Convert(_Data[idx]); }
			if (_IsEnd) { return null; }

			// Fills the cache up to idx, for example from 2 cached items GetItem(4) pulls items 2,
			// 3 and 4, and sets _IsEnd if the source ends first.
			for (var i = _Data.Count; i <= idx; i++)
			{
				if (!_Source.MoveNext())
				{
					_IsEnd = true;
					return null;
				}
				_Data.Add(_Source.Current);
			}
			return _Convert(_Data[idx]);
		}

		public T GetCachedItem(int idx)
		{
			return _Data[idx];
		}

		public abstract ITextLayout CreateLayout(IListItem item, bool cursor, int boundWidth, int boundHeight);
	}
}
