log("hello from the room script");
