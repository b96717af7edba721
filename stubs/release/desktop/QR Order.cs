/*
 * Stand-in for the QR Order desktop app of a real release: a placeholder that only runs until it
 * is closed, so the setup has a running app to find and close. The packing step builds it into
 * desktop/QR Order.exe.
 */
static class App {
  static void Main() {
    System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
  }
}
