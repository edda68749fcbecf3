# talriVel MailMonkey: container script installed into Vertec by the web UI (Config/Integration).
# It opens the order wizard in the browser with the folder it runs on as the data source;
# {{monkeyUrl}} is replaced with the web UI's address when the script is installed.
import webbrowser

webbrowser.open("{{monkeyUrl}}/Orders/Create?DataSourceFolderId=%d" % argobject.objid)
