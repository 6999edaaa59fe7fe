// Stand-in for Elneto.Utilities and Elneto.AppCompleteStatus, the maker's shared libraries, which
// cannot be had here: only the types that the workflow model names.
using System.Collections.ObjectModel;

namespace Elneto.Utilities
{
    public class ObservableCollectionEx<T> : ObservableCollection<T>
    {
    }
}

namespace Elneto.AppCompleteStatus
{
    public class AppCompleteness
    {
    }
}
