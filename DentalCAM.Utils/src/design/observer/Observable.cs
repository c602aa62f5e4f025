/*
 * Base class for observable objects that hold a single observer, which AddObserver replaces.
 * NotifyObservers passes this object to the observer's update unless notification has been
 * switched off. ClearObservers detaches the observer, first clearing it if it is itself
 * observable, and then lets the subclass clear its children.
 */
namespace DentalCAM.Utils.design.observer {
    public abstract class Observable {
        protected abstract void ClearChildObservers();

        private Observer observer;
        private bool canNotify;

        public Observable() {
            canNotify = true;
        }

        public void AddObserver(Observer obs) {
            this.observer = obs;
        }

        public void RemoveObserver() {
            this.observer = null;
        }

        public abstract Observable Copy(params object[] args);

        public void ClearObservers() {
            if (this.observer != null) {
                if (observer is Observable) {
                    (observer as Observable).ClearObservers();
                }

                RemoveObserver();
            }

            ClearChildObservers();
        }

        public void NotifyObservers() {
            if (canNotify && this.observer != null) {
                this.observer.update(this);
            }
        }

        /// <summary>
        /// Turning this off silences NotifyObservers without detaching the observer.
        /// </summary>
        public void SetCanNotify(bool canNotify) {
            this.canNotify = canNotify;
        }

        public bool CanNotify() {
            return canNotify;
        }
    }
}
