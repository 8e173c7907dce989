// Theme switch used by ThemeService: the code becomes the data-theme attribute of <html>, and the
// stylesheet maps each theme to its colour variables.
window.pelnoroTheme = {
  apply(code) {
    document.documentElement.dataset.theme = code;
  }
};
