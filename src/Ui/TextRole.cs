namespace FenriRo.Ui {

	// What a piece of text is, which picks its size and colour (UiKit.TextLabel, UiKit.ColorOf).
	public enum TextRole {
		Name, Value, Section, SectionMuted, Note, SmallNote, Small, Button, Chip, Good, Bad
	}
}
