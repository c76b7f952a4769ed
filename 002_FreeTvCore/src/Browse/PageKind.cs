/*
 * Names five browse page kinds; default(PageKind) is Country, the zero value.
 */
using FreeTv.Core.Api;

namespace FreeTv.Core.Browse;

public enum PageKind { Country, Category, HiddenGems, Search, Favourites }
