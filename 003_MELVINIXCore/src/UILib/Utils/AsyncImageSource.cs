using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows.Media;

namespace UILib.Utils
{
    /// <summary>
    /// An image that is still being loaded: <see cref="Result"/> is the default image until the task ends with an image,
    /// then that image (with a change notification for bindings).
    /// </summary>
    public class AsyncImageSource : INotifyPropertyChanged
    {
        private ImageSource _result;

        public AsyncImageSource(Task<ImageSource> task, ImageSource defaultImageSource)
        {
            _result = defaultImageSource;

            if (task == null)
            {
                return;
            }

            if (task.IsCompleted)
            {
                SetResult(task);
                return;
            }

            task.ContinueWith(SetResult, TaskScheduler.Default);
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public ImageSource Result
        {
            get => _result;
            private set
            {
                _result = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Result)));
            }
        }

        private void SetResult(Task<ImageSource> task)
        {
            if (task.Status == TaskStatus.RanToCompletion && task.Result != null)
            {
                Result = task.Result;
            }
        }
    }
}
