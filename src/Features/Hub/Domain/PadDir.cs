namespace FenriRo.Features.Hub.Domain {
  // A pad direction. The order matches HubPad.DirButtons, which casts a
  // button's index to PadDir and uses the lower-case name as its command.
  internal enum PadDir {
    Up,
    Down,
    Left,
    Right
  }
}
