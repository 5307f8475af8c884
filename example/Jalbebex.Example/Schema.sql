CREATE TABLE "Customers" (
    "Id" INTEGER PRIMARY KEY,
    "Name" TEXT,
    "Address_City" TEXT,
    "Address_Street" TEXT,
    "CreatedDate" TEXT NOT NULL,
    "CreatedUserId" INTEGER,
    "ModifiedDate" TEXT NOT NULL,
    "ModifiedUserId" INTEGER,
    "DeletedDate" TEXT
);

CREATE TABLE "Orders" (
    "Id" INTEGER PRIMARY KEY,
    "CustomerId" INTEGER NOT NULL REFERENCES "Customers" ("Id"),
    "Product" TEXT,
    "Quantity" INTEGER NOT NULL,
    "ModifiedDate" TEXT NOT NULL
);
