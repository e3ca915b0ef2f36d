// Page helpers the dashboard calls through IJSRuntime.

// Applies "light", "dark" or "system" (follows the OS colour scheme) to Bootstrap's theme attribute.
window.setTheme = function (theme) {
    const dark = theme === "dark" || (theme === "system" && window.matchMedia("(prefers-color-scheme: dark)").matches);
    document.documentElement.setAttribute("data-bs-theme", dark ? "dark" : "light");
};

// App.razor renders the stored theme, "system" included, for the first paint: resolve it on load.
document.addEventListener("DOMContentLoaded", () => window.setTheme(document.documentElement.getAttribute("data-bs-theme")));

// Saves text as a file download (workspace export, diagnostic report).
window.downloadTextFile = function (fileName, mimeType, text) {
    const url = URL.createObjectURL(new Blob([text], { type: mimeType }));
    const link = document.createElement("a");
    link.href = url;
    link.download = fileName;
    document.body.appendChild(link);
    link.click();
    link.remove();
    URL.revokeObjectURL(url);
};
