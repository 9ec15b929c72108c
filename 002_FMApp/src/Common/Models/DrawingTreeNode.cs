/*
 * Tree node for drawing lists that carries an arbitrary data object and a selection flag, plus
 * Detail, IconFileName and IsBusy properties whose setters notify only when the value actually
 * changes. It also works out which character ranges of its Title match the words of
 * CurrentSearchString, so a view can colour them with SearchTextSpanColor.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using Common.Controls.Tree;
using Common.Utilities;
using FMApp.Common.ViewModels;
using Xamarin.Forms;

namespace FMApp.Common.Models
{
		public class DrawingTreeNode : TreeNode
		{
				public object DataObject;

				public bool IsSelected;

				/// <summary>
				/// Only a depth-0 node can hide its expand button, and it does so when none of its
				/// parent's children (itself included) is expandable; deeper nodes always return
				/// false. A depth-0 node therefore needs a non-null Parent.
				/// </summary>
				public bool RemoveExpandButton => Depth == 0 ? Parent.Children.All(x => x.IsExpandable == false) : false;

				private string _Detail;
				public string Detail
				{
						get => _Detail;
						set
						{
								if (value == _Detail)
										return;

								_Detail = value;
								OnPropertyChanged(nameof(Detail));
						}
				}
				private string _IconFileName;
				public string IconFileName
				{
						get => _IconFileName;
						set
						{
								if (value == _IconFileName)
										return;

								_IconFileName = value;
								OnPropertyChanged(nameof(IconFileName));
						}
				}

				private bool _IsBusy;
				public bool IsBusy
				{
						get => _IsBusy;
						set
						{
								if (_IsBusy == value)
										return;

								_IsBusy = value;
								OnPropertyChanged(nameof(IsBusy));
						}
				}

				/// <summary>
				/// Returns (start, end) pairs with end exclusive. For example, Title "Floor plan
				/// floor" with search "floor" gives (0,5) and (11,16). An empty or whitespace
				/// search gives an empty list.
				/// </summary>
				public List<KeyValuePair<int, int>> GetSearchTextSpanRanges()
				{
						List<KeyValuePair<int, int>> ranges = new List<KeyValuePair<int, int>>();
						if (string.IsNullOrWhiteSpace(CurrentSearchString))
						{
								return ranges;
						}
						string titleLower = Title.ToLower();
						string searchTextLower = CurrentSearchString.ToLower();
						// An empty separator array splits on any whitespace, so "plan   floor"
						// yields two words.
						string[] searchTextLowerWords = searchTextLower.Split(new char[0], StringSplitOptions.RemoveEmptyEntries);

						foreach (string word in searchTextLowerWords)
						{
								int start = 0;
								while (start < titleLower.Length)
								{
										int index = titleLower.IndexOf(word, start, StringComparison.InvariantCultureIgnoreCase);
										if (index >= 0)
										{
												int end = index + word.Length;
												// Resuming the search at the end of a match means
												// matches of one word never overlap: "aaa" searched
												// for "aa" yields only (0,2).
												start = end;
												ranges.Add(new KeyValuePair<int, int>(index, end));
										}
										else
										{
												start = titleLower.Length;
										}
								}
						}
						// Distinct drops repeats, for example when the same word is typed twice in
						// the search; overlapping ranges from different words are all kept.
						return ranges.Distinct().ToList();
				}

				/// <summary>
				/// ORing with 0xFF000000 forces the alpha byte to fully opaque whatever the info
				/// colour holds.
				/// </summary>
				public Color SearchTextSpanColor = Color.FromUint(DaluxUtil.InfoColorUint | 0xFF000000);
		}
}
