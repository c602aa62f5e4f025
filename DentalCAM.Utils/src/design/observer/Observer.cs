/*
 * A callback contract whose update receives the object that sent the notification.
 */
namespace DentalCAM.Utils.design.observer {
    public interface Observer {
        void update(Observable obs);
    }
}
